using System.Runtime.CompilerServices;

// The tests reach the program's internal types (ToolStripNumericUpDown, Settings).
[assembly: InternalsVisibleTo("SolmeRix.Tests")]
