/*
 * Finds a Hyperlinks collection by late-bound reads on the object, then up its Parent chain.
 */
namespace TeldaVex
{
    internal sealed partial class CalraTorTranslate2Pipeline
    {
        /// <summary>
        /// Tries the range, then at most six Parent levels; a throwing or null Parent ends the
        /// search, and null means none was found.
        /// </summary>
        private object FindHyperlinksCollection(object range) { if (range == null) { return null; } object collection; if (TryGetHyperlinksCollection(range, out collection)) { return collection; } object current = range; for (int i = 0; i < 6; i++) { object parent = null; try { parent = ((dynamic)current).Parent; } catch { parent = null; } if (parent == null) { break; } object parentCollection; if (TryGetHyperlinksCollection(parent, out parentCollection)) { return parentCollection; } current = parent; } return null; }
        /// <summary>
        /// A throwing or null Hyperlinks read returns false with collection null.
        /// </summary>
        private bool TryGetHyperlinksCollection(object target, out object collection) { collection = null; if (target == null) { return false; } try { collection = ((dynamic)target).Hyperlinks; return collection != null; } catch { collection = null; return false; } }
    }
}
