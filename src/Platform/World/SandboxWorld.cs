/*
 * Builds the whole sandbox world once, right after the first scene loads, from primitives and
 * code-added components. Build makes the shared materials first. It then builds the ground, the
 * named places, lamps, props, arcades, the agent's body, the observer camera and the brain object,
 * in that order. Entity makes each entity inactive, and the caller gives it components and wired
 * fields (through Serialized, by reflection) before activating it, so each Awake and OnEnable sees
 * a finished object. Positions passed in are world positions, and sizes become local scales.
 */
using System.Reflection;
using Platform.Agents;
using Platform.Agents.Llm;
using Platform.Agents.Scripting;
using Platform.Characters;
using Platform.Interaction;
using Platform.Observer;
using Platform.Programs;
using Platform.UI;
using UnityEngine;

namespace Platform.World
{
    /// <summary>
    /// The sandbox world builder: puts Ashgrid together in code, in its plainest form (primitives,
    /// no art), since there is no authored scene. It builds the places the Script tab's help names,
    /// the lamps, the loose props, the two arcades with their doors, the agent's body, the human's
    /// view and the brains.
    /// </summary>
    public static class SandboxWorld
    {
        /// <summary>Where the agent stands when the world starts.</summary>
        public static readonly Vector3 AgentSpawn = new Vector3(0f, 0.1f, 0f);

        /// <summary>
        /// Made once per Build and assigned through sharedMaterial, so every block of one kind
        /// shares a single material, and changing one recolours all of them.
        /// </summary>
        static Material stone, sand, metal, neon, lampGlow, skin, cloth, dark, glow;

        /// <summary>
        /// Runs after the first scene has loaded, as TutorialOverlay creates itself, so the world
        /// is there before any script's first Update.
        /// </summary>
        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.AfterSceneLoad)]
        static void Build()
        {
            // These must exist before the first Block call below reads them; metal, for one, is
            // also used by the lamps and props.
            stone = HumanoidBody.RuntimeMaterial(new Color(0.55f, 0.5f, 0.45f));
            sand = HumanoidBody.RuntimeMaterial(new Color(0.76f, 0.62f, 0.42f));
            metal = HumanoidBody.RuntimeMaterial(new Color(0.3f, 0.32f, 0.36f));
            neon = HumanoidBody.RuntimeMaterial(new Color(0.1f, 0.85f, 1f), 2f);
            lampGlow = HumanoidBody.RuntimeMaterial(new Color(1f, 0.75f, 0.4f), 1f);
            skin = HumanoidBody.RuntimeMaterial(new Color(0.8f, 0.76f, 0.7f));
            cloth = HumanoidBody.RuntimeMaterial(new Color(0.22f, 0.24f, 0.28f));
            dark = HumanoidBody.RuntimeMaterial(new Color(0.09f, 0.1f, 0.12f));
            glow = HumanoidBody.RuntimeMaterial(new Color(0.1f, 0.6f, 0.75f), 2f);

            var world = new GameObject("Ashgrid").transform;
            // A 1 m slab centred at y = -0.5 puts its top face at y = 0, the level that the foot
            // positions below stand on.
            Block("Ground", world, new Vector3(0f, -0.5f, 0f), new Vector3(260f, 1f, 260f), sand);

            Place(world, "clock-pyramid", "Clock Pyramid", "A stepped stone pyramid with a glowing clock face on each side.",
                new Vector3(0f, 0f, 36f), new Vector3(10f, 7f, 10f), stone, "landmark", "structure");
            Place(world, "great-hall", "Great Hall", "A long hall of sandstone where the city meets.",
                new Vector3(-34f, 0f, 10f), new Vector3(14f, 8f, 10f), stone, "structure", "building");
            Place(world, "confluence-tower", "Confluence Tower", "A slim neon tower where the two canals meet.",
                new Vector3(34f, 0f, 34f), new Vector3(5f, 24f, 5f), metal, "landmark", "structure");
            // The skyway's foot is at y = 6, so this 0.6 m deck floats from 6 to 6.6 rather than
            // standing on the ground.
            Place(world, "skyway", "Skyway", "A raised walkway strung between the towers.",
                new Vector3(-30f, 6f, 40f), new Vector3(20f, 0.6f, 3f), metal, "structure");
            Place(world, "canal", "Canal", "A shallow canal of dark water running past the market.",
                new Vector3(0f, -0.45f, -44f), new Vector3(60f, 0.1f, 6f), dark, "water");

            var market = Place(world, "market", "Market", "The open market square, loud with traders.",
                new Vector3(28f, 0f, -18f), new Vector3(12f, 0.2f, 12f), sand, "market", "landmark");
            // Stalls are children of the market entity but placed in world space: x = 28 + (i - 2)
            // * 4 gives 24, 28 and 32, all inside the 12 m square centred on x = 28, z = -18.
            for (var i = 1; i <= 3; i++)
                Place(market.transform, "market-stall-" + i, "Market Stall " + i, "A canvas stall selling spice, wire and water.",
                    new Vector3(28f + (i - 2) * 4f, 0f, -14f), new Vector3(2.5f, 2.2f, 1.5f), cloth, "market", "structure");

            // x = -44 + i * 22 puts the three 16 m sections at -22, 0 and 22, leaving 6 m gaps
            // between them.
            for (var i = 1; i <= 3; i++)
                Place(world, "shield-wall-" + i, "Shield Wall " + i, "A section of the old wall that kept the dust storms out.",
                    new Vector3(-44f + i * 22f, 0f, -62f), new Vector3(16f, 5f, 1.5f), stone, "structure");

            Lamp(world, 1, new Vector3(6f, 0f, 8f));
            Lamp(world, 2, new Vector3(-10f, 0f, 14f));
            Lamp(world, 3, new Vector3(20f, 0f, -8f));
            Lamp(world, 4, new Vector3(-14f, 0f, -12f));

            // With Grabbable's default 20 kg carry limit, left unchanged here, the 4 kg crate can
            // be lifted, while the 400 kg block below can only be pushed.
            Prop(world, "crate", "Crate", "A light wooden crate; it can be carried and thrown.",
                new Vector3(3f, 0.3f, 4f), new Vector3(0.6f, 0.6f, 0.6f), 4f);
            Prop(world, "stone-block", "Stone Block", "A block of cut stone, far too heavy to lift.",
                new Vector3(-4f, 0.5f, 5f), new Vector3(1f, 1f, 1f), 400f);

            Arcade(world, "pixel-baseball-derby", "Pixel Baseball Derby", "An arcade with a batting cage cabinet: hit home runs off a pitcher.",
                new Vector3(14f, 0f, 22f));
            Arcade(world, "street-hockey", "Street Hockey Shootout", "An arcade with a street hockey cabinet: score on the goalie.",
                new Vector3(-18f, 0f, 28f));

            Agent(world);
            HumanView(world);
            Brains();
            Debug.Log($"[World] Ashgrid built: {WorldEntity.All.Count} entities.");
        }

        /// <summary>
        /// The world position is set after parenting, so it holds wherever the parent sits. The
        /// size goes into localScale, which equals the world size only while the parent is
        /// unscaled, as every parent passed here is. The primitive keeps its default collider.
        /// </summary>
        static GameObject Block(string name, Transform parent, Vector3 position, Vector3 size, Material material,
                                PrimitiveType type = PrimitiveType.Cube)
        {
            var go = GameObject.CreatePrimitive(type);
            go.name = name;
            go.transform.SetParent(parent, false);
            go.transform.position = position;
            go.transform.localScale = size;
            go.GetComponent<Renderer>().sharedMaterial = material;
            return go;
        }

        /// <summary>
        /// An entity object, built inactive so its fields are set the way a scene's saved values are
        /// before Awake and OnEnable run.
        /// </summary>
        static GameObject Entity(Transform parent, string id, string displayName, string description, Vector3 position, params string[] tags)
        {
            var go = new GameObject(displayName);
            // Inactive from the start, so no component added to it wakes until the caller's own
            // SetActive(true); a caller that skips that call leaves the entity and everything
            // under it off.
            go.SetActive(false);
            go.transform.SetParent(parent, false);
            // Set after SetParent, so the argument stays a world position.
            go.transform.position = position;
            go.AddComponent<WorldEntity>().Configure(id, displayName, description, tags);
            return go;
        }

        /// <summary>A place: a block standing on the ground at <paramref name="foot"/>.</summary>
        static GameObject Place(Transform parent, string id, string displayName, string description,
                                Vector3 foot, Vector3 size, Material material, params string[] tags)
        {
            var go = Entity(parent, id, displayName, description, foot, tags);
            // A cube's origin is its centre, so the block is raised by half its height: size.y = 8
            // puts its centre at foot + 4 and its base on the foot.
            Block(displayName + " Body", go.transform, foot + Vector3.up * (size.y / 2f), size, material);
            go.SetActive(true);
            return go;
        }

        static void Lamp(Transform parent, int n, Vector3 foot)
        {
            var go = Entity(parent, "lamp-" + n, "Lamp " + n, "A street lamp with a switch on its post.", foot, "light");
            // A cylinder primitive is 2 m tall at scale 1, so y scale 1.5 centred 1.5 m up makes a
            // 3 m post from the foot; the 0.6 m glow sphere at 3.2 m spans 2.9 to 3.5.
            Block("Post", go.transform, foot + Vector3.up * 1.5f, new Vector3(0.25f, 1.5f, 0.25f), metal, PrimitiveType.Cylinder);
            var head = Block("Glow", go.transform, foot + Vector3.up * 3.2f, new Vector3(0.6f, 0.6f, 0.6f), lampGlow, PrimitiveType.Sphere);
            var light = new GameObject("Light").AddComponent<Light>();
            // Parented with worldPositionStays false, so the light sits at the sphere's centre.
            light.transform.SetParent(head.transform, false);
            light.type = LightType.Point;
            light.color = new Color(1f, 0.75f, 0.4f);
            light.range = 12f;
            // The ToggleLight's glowRenderer field is filled while the lamp is still inactive, so
            // its Awake and OnEnable already see the glow.
            Serialized(go.AddComponent<ToggleLight>(), "glowRenderer", head.GetComponent<Renderer>());
            go.SetActive(true);
        }

        static void Prop(Transform parent, string id, string displayName, string description, Vector3 position, Vector3 size, float mass)
        {
            var go = Entity(parent, id, displayName, description, position, "prop");
            var body = Block(displayName + " Body", go.transform, position, size, metal);
            // The cube's own collider goes at once rather than at the end of the frame, so the
            // BoxCollider added next is the only collider this object gets.
            Object.DestroyImmediate(body.GetComponent<Collider>());
            // The block is centred on the entity's own position, and the entity is unscaled, so a
            // box of the same size at the default centre matches the visible cube.
            go.AddComponent<BoxCollider>().size = size;
            go.AddComponent<Rigidbody>().mass = mass;
            go.AddComponent<Grabbable>();
            go.SetActive(true);
        }

        /// <summary>An arcade building with its door, the entity `id-entrance` holding the program's portal.</summary>
        static void Arcade(Transform parent, string id, string displayName, string description, Vector3 foot)
        {
            var building = Entity(parent, id, displayName, description, foot, "building");
            // Centred 3 m up and 3 m back, the 6 m deep body runs from the foot to foot + 6 with
            // its front face on the foot; the sign spans 6.0 to 6.8 m, just above the 6 m roof.
            Block(displayName + " Body", building.transform, foot + new Vector3(0f, 3f, 3f), new Vector3(8f, 6f, 6f), metal);
            Block(displayName + " Sign", building.transform, foot + new Vector3(0f, 6.4f, -0.1f), new Vector3(6f, 0.8f, 0.2f), neon);

            var exit = new GameObject(displayName + " Exit").transform;
            exit.SetParent(building.transform, false);
            // A plain transform 4 m in front of the door, handed to the portal below.
            exit.position = foot + new Vector3(0f, 0.1f, -4f);

            var door = Entity(building.transform, id + "-entrance", displayName + " Entrance",
                "The door of " + displayName + ". Walk in to play.", foot + new Vector3(0f, 0f, -0.5f), "entrance");
            // The door stands 0.5 m in front of the foot, so this 1 m deep box runs from the
            // building's front face 1 m outward, and from the ground up to 2.4 m.
            var trigger = door.AddComponent<BoxCollider>();
            trigger.isTrigger = true;
            trigger.center = new Vector3(0f, 1.2f, 0f);
            trigger.size = new Vector3(2f, 2.4f, 1f);
            door.AddComponent<ProgramPortal>().Configure(id, exit);
            // The door was made inactive on its own, so activating the building leaves it off; the
            // second call turns it on after the building is active.
            building.SetActive(true);
            door.SetActive(true);
        }

        static void Agent(Transform parent)
        {
            var go = Entity(parent, MainAgent.Id, MainAgent.DefaultName, "The city's resident agent.", AgentSpawn, "agent");
            var controller = go.AddComponent<CharacterController>();
            // Height 1.8 with its centre 0.9 m up makes the capsule run from the origin to 1.8 m,
            // so the origin is at the feet; AgentSpawn's y = 0.1 starts it just above the ground
            // at y = 0.
            controller.height = 1.8f;
            controller.radius = 0.35f;
            controller.center = new Vector3(0f, 0.9f, 0f);

            var head = new GameObject("Head").transform;
            head.SetParent(go.transform, false);
            head.localPosition = new Vector3(0f, 1.6f, 0f);
            var eyes = head.gameObject.AddComponent<Camera>();
            // The eyes draw to no screen; get_view renders them into a texture.
            eyes.enabled = false;

            // The same 1.6 m head fills the motor's head field and the eye fields of the
            // Interactor and AgentSenses, all before activation, so their Awake methods find it
            // set.
            Serialized(go.AddComponent<CharacterMotor>(), "head", head);
            // Both input sources sit on the body; PlayerInputSource gives zero input unless it is
            // enabled, the cursor is locked and no UI field has the keyboard.
            go.AddComponent<AgentInputSource>();
            go.AddComponent<PlayerInputSource>();
            Serialized(go.AddComponent<Interactor>(), "eye", head);
            Serialized(go.AddComponent<AgentSenses>(), "eye", head);
            go.AddComponent<PlayerInteractionInput>();
            // InteractionHUD's Awake looks up the Interactor on this object; Awake runs only at
            // activation, so it finds it whatever order the components are added in.
            go.AddComponent<InteractionHUD>();
            go.AddComponent<SpeechBubble>();
            go.AddComponent<AgentActions>();
            HumanoidBody.Build(go, head, skin, cloth, dark, glow);
            go.AddComponent<CreatorTakeover>();
            go.SetActive(true);
        }

        /// <summary>The human's view: the main camera, itself an entity so get_view('player') shows it.</summary>
        static void HumanView(Transform parent)
        {
            var go = Entity(parent, "player", "Player", "The human watching through the observer camera.",
                AgentSpawn + new Vector3(0f, 4f, -8f), "agent");
            // The MainCamera tag is what Camera.main looks for.
            go.tag = "MainCamera";
            go.AddComponent<Camera>();
            go.AddComponent<AudioListener>();
            go.AddComponent<ObserverCamera>();
            go.SetActive(true);
        }

        static void Brains()
        {
            // A plain object, neither a WorldEntity nor under Ashgrid; it stays inactive while its
            // four components are added, so none of them wakes before the others exist.
            var go = new GameObject("Agent Brain");
            go.SetActive(false);
            go.AddComponent<LuaAgentRunner>();
            go.AddComponent<LlmAgentRunner>();
            go.AddComponent<AgentAutopilot>();
            go.AddComponent<AgentPanel>();
            go.SetActive(true);
        }

        /// <summary>
        /// Sets a [SerializeField] field by name, as a saved scene does for the values an author
        /// wires in the inspector; the object is still inactive, so Awake sees the value.
        /// </summary>
        static void Serialized(Component component, string field, object value)
        {
            // GetType() searches the component's concrete class, so a private field declared on a
            // base class is not found; a name that matches no field leaves f null, and SetValue
            // then throws.
            var f = component.GetType().GetField(field, BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public);
            f.SetValue(component, value);
        }
    }
}
