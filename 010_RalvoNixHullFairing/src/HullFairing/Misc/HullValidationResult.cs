/*
 * Holds a hull check's outcome: a validity flag, hull and transom Breps, and messages.
 */
using Rhino.Geometry;
using System.Collections.Generic;

namespace RalvoNix.HullFairing {
    public class HullValidationResult {
        /// <summary>
        /// Defaults to false, so a result reads as invalid until something sets it.
        /// </summary>
        public bool IsValid = false;
        public Brep Hull = null;
        public Brep Transom = null;
        public List<string> Messages = new List<string>();
    }
}
