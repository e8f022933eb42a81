// Plain stand-in for the Unity engine (part: IMGUI automatic layout), written from the project's callers, not
// Unity's code. The Layout pass of OnGUI records each GUILayout call as an entry of a group; the groups then
// get their rects (widths first, then heights, so wrapped text knows its width); the passes that follow take
// the recorded rects back in the same order.
using System;
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine
{
    /// <summary>A layout option: a fixed or minimum/maximum size, or whether to expand.</summary>
    public sealed class GUILayoutOption
    {
        internal enum Kind { Width, Height, MinWidth, MaxWidth, MinHeight, MaxHeight, ExpandWidth, ExpandHeight }

        internal readonly Kind kind;
        internal readonly float value;

        internal GUILayoutOption(Kind kind, float value)
        {
            this.kind = kind;
            this.value = value;
        }
    }

    /// <summary>One thing laid out: a control, a space, or (as LayoutGroup) a group.</summary>
    internal class LayoutEntry
    {
        public const float Spacing = 4f;

        public GUIStyle style;
        public GUIContent content;
        public Vector2 contentSize;
        public float fixedW = -1f, fixedH = -1f, minW, maxW = float.MaxValue, minH, maxH = float.MaxValue;
        /// <summary>-1 unset, 0 no, 1 yes (an explicit ExpandWidth/ExpandHeight, or a flexible space).</summary>
        public int expandW = -1, expandH = -1;
        public float natW, natH;
        public Rect rect;

        public LayoutEntry(GUIStyle style, GUIContent content, Vector2 contentSize, GUILayoutOption[] options)
        {
            this.style = style ?? GUIStyle.none;
            this.content = content;
            this.contentSize = contentSize;
            if (this.style.fixedWidth > 0f) fixedW = this.style.fixedWidth;
            if (this.style.fixedHeight > 0f) fixedH = this.style.fixedHeight;
            Apply(options);
        }

        void Apply(GUILayoutOption[] options)
        {
            if (options == null) return;
            foreach (var o in options)
            {
                if (o == null) continue;
                switch (o.kind)
                {
                    case GUILayoutOption.Kind.Width: fixedW = o.value; break;
                    case GUILayoutOption.Kind.Height: fixedH = o.value; break;
                    case GUILayoutOption.Kind.MinWidth: minW = o.value; break;
                    case GUILayoutOption.Kind.MaxWidth: maxW = o.value; break;
                    case GUILayoutOption.Kind.MinHeight: minH = o.value; break;
                    case GUILayoutOption.Kind.MaxHeight: maxH = o.value; break;
                    case GUILayoutOption.Kind.ExpandWidth: expandW = o.value != 0f ? 1 : 0; break;
                    case GUILayoutOption.Kind.ExpandHeight: expandH = o.value != 0f ? 1 : 0; break;
                }
            }
        }

        bool Wraps => style.wordWrap && content != null;

        /// <summary>Gets the surplus first: a flexible space or an explicit Expand option.</summary>
        public bool StrongW => fixedW < 0f && expandW == 1;
        public bool StrongH => fixedH < 0f && expandH == 1;
        /// <summary>Fills the group's width: an explicit expand, or a style that stretches.</summary>
        public bool StretchW => fixedW < 0f && (expandW == 1 || (expandW == -1 && style.stretchWidth));
        public bool StretchH => fixedH < 0f && (expandH == 1 || (expandH == -1 && style.stretchHeight));

        protected static float Clamp(float v, float min, float max) => Mathf.Max(min, Mathf.Min(max, v));

        public virtual void CalcWidth()
        {
            // Wrapped text can be as narrow as its group wants, so it never widens a group by itself.
            var want = Wraps ? Mathf.Min(contentSize.x, 40f) : contentSize.x;
            natW = fixedW >= 0f ? fixedW : Clamp(want, minW, maxW);
        }

        public virtual void SetHorizontal(float x, float width)
        {
            rect.x = x;
            rect.width = width;
        }

        public virtual void CalcHeight()
        {
            var want = Wraps ? style.CalcHeight(content, rect.width) : contentSize.y;
            natH = fixedH >= 0f ? fixedH : Clamp(want, minH, maxH);
        }

        public virtual void SetVertical(float y, float height)
        {
            rect.y = y;
            rect.height = height;
        }
    }

    /// <summary>A horizontal or vertical group; also the root of a script's layout and of each window.</summary>
    internal class LayoutGroup : LayoutEntry
    {
        public readonly bool vertical;
        public readonly List<LayoutEntry> children = new List<LayoutEntry>();
        /// <summary>Where the next use-pass call reads its entry.</summary>
        public int cursor;
        /// <summary>The last rect handed out in a use pass, for placing entries the layout pass did not record.</summary>
        public Rect lastIssued;
        public bool issuedAny;

        public LayoutGroup(bool vertical, GUIStyle style, GUILayoutOption[] options) : base(style, null, Vector2.zero, options)
        {
            this.vertical = vertical;
        }

        RectOffset Pad => style.padding;

        float Gaps => children.Count > 1 ? Spacing * (children.Count - 1) : 0f;

        public override void CalcWidth()
        {
            foreach (var c in children) c.CalcWidth();
            var w = children.Count == 0 ? 0f : vertical ? children.Max(c => c.natW) : children.Sum(c => c.natW) + Gaps;
            w += Pad.horizontal;
            natW = fixedW >= 0f ? fixedW : Clamp(w, minW, maxW);
        }

        public override void SetHorizontal(float x, float width)
        {
            base.SetHorizontal(x, width);
            var inner = width - Pad.horizontal;
            var x0 = x + Pad.left;
            if (vertical)
            {
                foreach (var c in children)
                {
                    var w = c.fixedW >= 0f ? c.fixedW : c.StretchW ? Clamp(inner, c.minW, c.maxW) : Mathf.Min(c.natW, inner);
                    c.SetHorizontal(x0, w);
                }
                return;
            }
            var sizes = Distribute(children.Select(c => c.natW).ToArray(), inner - Gaps,
                children.Select(c => c.StrongW).ToArray(), children.Select(c => c.StretchW).ToArray(),
                children.Select(c => c.fixedW < 0f).ToArray(), children.Select(c => c.minW).ToArray());
            var cx = x0;
            for (var i = 0; i < children.Count; i++)
            {
                children[i].SetHorizontal(cx, sizes[i]);
                cx += sizes[i] + Spacing;
            }
        }

        public override void CalcHeight()
        {
            foreach (var c in children) c.CalcHeight();
            var h = children.Count == 0 ? 0f : vertical ? children.Sum(c => c.natH) + Gaps : children.Max(c => c.natH);
            h += Pad.vertical;
            natH = fixedH >= 0f ? fixedH : Clamp(h, minH, maxH);
        }

        public override void SetVertical(float y, float height)
        {
            base.SetVertical(y, height);
            var inner = height - Pad.vertical;
            var y0 = y + Pad.top;
            if (!vertical)
            {
                foreach (var c in children)
                {
                    var h = c.fixedH >= 0f ? c.fixedH : c.StretchH ? Clamp(inner, c.minH, c.maxH) : Mathf.Min(c.natH, Mathf.Max(inner, c.minH));
                    c.SetVertical(y0, h);
                }
                return;
            }
            // Only what stretches gives up height when the column is too tall; the rest overflows.
            var shrinkable = children.Select(c => c.StretchH).ToArray();
            var sizes = Distribute(children.Select(c => c.natH).ToArray(), inner - Gaps,
                children.Select(c => c.StrongH).ToArray(), children.Select(c => c.StretchH).ToArray(),
                shrinkable, children.Select(c => c.minH).ToArray());
            var cy = y0;
            for (var i = 0; i < children.Count; i++)
            {
                children[i].SetVertical(cy, sizes[i]);
                cy += sizes[i] + Spacing;
            }
        }

        /// <summary>
        /// Shares a length among entries: spare length goes to the strong expanders (flexible spaces, explicit
        /// Expand), else to the stretching ones; missing length is taken from the shrinkable ones down to their
        /// minimum, in proportion to what each can give.
        /// </summary>
        static float[] Distribute(float[] natural, float available, bool[] strong, bool[] stretch, bool[] shrinkable, float[] min)
        {
            var sizes = (float[])natural.Clone();
            var total = sizes.Sum();
            if (total < available)
            {
                var receivers = Enumerable.Range(0, sizes.Length).Where(i => strong[i]).ToList();
                if (receivers.Count == 0) receivers = Enumerable.Range(0, sizes.Length).Where(i => stretch[i]).ToList();
                if (receivers.Count > 0)
                {
                    var share = (available - total) / receivers.Count;
                    foreach (var i in receivers) sizes[i] += share;
                }
            }
            else if (total > available)
            {
                var room = Enumerable.Range(0, sizes.Length).Where(i => shrinkable[i]).Sum(i => Mathf.Max(0f, sizes[i] - min[i]));
                if (room > 0f)
                {
                    var factor = Mathf.Min(1f, (total - available) / room);
                    for (var i = 0; i < sizes.Length; i++)
                        if (shrinkable[i]) sizes[i] -= Mathf.Max(0f, sizes[i] - min[i]) * factor;
                }
            }
            return sizes;
        }

        /// <summary>Lays the group out in that rect: the root of a script's layout or of a window.</summary>
        public void LayoutIn(Rect area)
        {
            CalcWidth();
            SetHorizontal(area.x, area.width);
            CalcHeight();
            SetVertical(area.y, area.height);
        }

        /// <summary>Use pass: the next recorded entry when it is of the kind asked, else null.</summary>
        public T Next<T>(Func<LayoutEntry, bool> fits = null) where T : LayoutEntry
        {
            if (cursor < children.Count && children[cursor] is T t && (fits == null || fits(t)))
            {
                cursor++;
                Issue(t.rect);
                return t;
            }
            return null;
        }

        public void Issue(Rect r)
        {
            lastIssued = r;
            issuedAny = true;
        }

        /// <summary>Use pass: a rect for an entry the layout pass did not record, after the last one handed out.</summary>
        public Rect Fallback(Vector2 size, bool stretch)
        {
            var inner = new Rect(rect.x + Pad.left, rect.y + Pad.top, Mathf.Max(0f, rect.width - Pad.horizontal), Mathf.Max(0f, rect.height - Pad.vertical));
            Rect r;
            if (vertical)
                r = new Rect(inner.x, issuedAny ? lastIssued.yMax + Spacing : inner.y, stretch ? inner.width : Mathf.Min(size.x, inner.width), size.y);
            else
                r = new Rect(issuedAny ? lastIssued.xMax + Spacing : inner.x, inner.y, size.x, size.y);
            Issue(r);
            return r;
        }

        public void ResetCursors()
        {
            cursor = 0;
            issuedAny = false;
            foreach (var c in children)
            {
                if (c is LayoutGroup g) g.ResetCursors();
                else if (c is LayoutScroll s) s.body.ResetCursors();
            }
        }
    }

    /// <summary>A scroll view: a viewport entry in its parent, with a content group laid out in its own space.</summary>
    internal sealed class LayoutScroll : LayoutEntry
    {
        public readonly LayoutGroup body;

        public LayoutScroll(GUIStyle style, GUILayoutOption[] options) : base(style, null, Vector2.zero, options)
        {
            body = new LayoutGroup(true, GUIStyle.none, null);
        }

        public override void CalcWidth()
        {
            body.CalcWidth();
            natW = fixedW >= 0f ? fixedW : Clamp(body.natW + style.padding.horizontal, minW, maxW);
        }

        public override void SetHorizontal(float x, float width)
        {
            base.SetHorizontal(x, width);
            body.SetHorizontal(0f, Mathf.Max(width - style.padding.horizontal, body.natW));
        }

        public override void CalcHeight()
        {
            body.CalcHeight();
            natH = fixedH >= 0f ? fixedH : Clamp(body.natH + style.padding.vertical, minH, maxH);
        }

        public override void SetVertical(float y, float height)
        {
            base.SetVertical(y, height);
            body.SetVertical(0f, Mathf.Max(height - style.padding.vertical, body.natH));
        }

        /// <summary>The visible part of the body: the viewport inside the style's padding.</summary>
        public Rect View => style.padding.Remove(rect);
    }

    /// <summary>A script's recorded layout: its screen-wide root and each of its windows.</summary>
    internal sealed class LayoutCache
    {
        public LayoutGroup root;
        public readonly Dictionary<int, LayoutGroup> windows = new Dictionary<int, LayoutGroup>();
        public readonly Dictionary<int, Rect> windowRects = new Dictionary<int, Rect>();
        /// <summary>Areas begun with GUILayout.BeginArea, in the order of the calls.</summary>
        public readonly List<(LayoutGroup group, Rect rect)> areas = new List<(LayoutGroup, Rect)>();

        public void Compute()
        {
            root?.LayoutIn(new Rect(0f, 0f, Screen.width, Screen.height));
            foreach (var (group, r) in areas) group.LayoutIn(new Rect(0f, 0f, r.width, r.height));
            foreach (var w in windows) w.Value.LayoutIn(new Rect(0f, 0f, windowRects[w.Key].width, windowRects[w.Key].height));
        }

        public void ResetCursors()
        {
            root?.ResetCursors();
            foreach (var (group, _) in areas) group.ResetCursors();
            foreach (var w in windows.Values) w.ResetCursors();
        }
    }
}
