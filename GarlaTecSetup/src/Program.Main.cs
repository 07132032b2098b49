using System;
using System.Windows;

/// <summary>
/// The setup's start, apart from its file work in Program.cs so that the tests compile that part
/// without WPF.
/// </summary>
internal static partial class Program {
    [STAThread]
    private static void Main() => new Application().Run(new SetupWindow());
}
