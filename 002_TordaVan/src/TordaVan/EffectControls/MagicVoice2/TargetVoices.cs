/*
 * Shapes for reading the voice list from JSON: Root holds the TargetVoices entries. The lower-case
 * property names follow the file's keys rather than C# naming.
 */
using System.Collections.Generic;

namespace TordaVan.EffectControls.MagicVoice2
{
    /// <summary>
    /// pretrain_target\TargetVoices.json 的內容。
    /// </summary>
    public class Root
    {
        public List<TargetVoice> TargetVoices { get; set; }
    }

    public class TargetVoice
    {
        public string friendlyName { get; set; }
        public string targetName { get; set; }
        public string fileName { get; set; }
        /// <summary>
        /// "Male" or "Female".
        /// </summary>
        public string gender { get; set; }
    }
}
