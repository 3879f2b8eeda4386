/*
 * Supplies a fixed one-entry GUID string array through the IGuidProvider contract.
 */
namespace ElmeZa.GuidPlugin
{
    public sealed class GuidPlugin : Contracts.IGuidProvider
    {
        private static readonly string[] _guid =
        {
            "64AC409B-FF3E-45BC-9B86-F98DF342F801"
        };

        public string[] GetGuid()
        {
            // Every call returns the same static array instance.
            return _guid;
        }
    }
}
