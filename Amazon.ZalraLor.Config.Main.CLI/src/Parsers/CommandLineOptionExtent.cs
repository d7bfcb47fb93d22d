/*
 * Help-layout metadata for one option, keyed by long name. For example, NestedLevel 2 gives an
 * Indent of two tabs and makes IsNestedCommand true.
 */
namespace Amazon.ZalraLor.Config.Main.CLI.Parsers
{
    class CommandLineOptionExtent
    {
        public string LongName { get; set; }
        public bool IsExcludeFromHelp { get; set; }
        public int NestedLevel { get; set; }
        public string Indent { get { return new string('\t',NestedLevel); } }
        public bool IsNestedCommand { get { return NestedLevel > 0; } }
    }
}
