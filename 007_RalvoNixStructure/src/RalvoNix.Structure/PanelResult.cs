/*
 * Stores generated panel Breps alongside one seam slot per panel, where each slot holds a copy of
 * the seams to the next panel, or null.
 */
using System.Collections.Generic;
using Rhino.Geometry;

namespace RalvoNix.Structure
{
    /// <summary>
    /// 印生成の結果コンテナ。印の Brep と、隣接印間の FL 継ぎ目曲線を保持する。
    /// </summary>
    public sealed class PanelResult
    {
        /// <summary>印。</summary>
        public List<Brep> Panels { get; } = new List<Brep>();

        /// <summary>
        /// 継ぎ目。Panels[i] と Panels[i+1] の継ぎ目は Seams[i]。
        /// 最終印直後等の継ぎ目がない箇所は null。
        /// </summary>
        public List<List<Curve>> Seams { get; } = new List<List<Curve>>();

        /// <summary>印と継ぎ目の一覧で埋める。</summary>
        public void Fill(IList<Brep> panels, IList<List<Curve>> seams)
        {
            for (int i = 0; i < panels.Count; i++)
            {
                Panels.Add(panels[i]);
                // The last panel never has a seam, and a missing, null or empty entry also becomes
                // null, so Seams stays index-aligned with Panels.
                bool hasSeam = (i < panels.Count - 1)
                    && seams != null && i < seams.Count
                    && seams[i] != null && seams[i].Count > 0;
                // Only the list is copied; the Curve objects stay shared with the caller.
                Seams.Add(hasSeam ? new List<Curve>(seams[i]) : (List<Curve>)null);
            }
        }
    }
}
