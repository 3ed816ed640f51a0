namespace telbetia{
internal static partial class Table{internal static RecordTripleSet[][]Entries;}}
