// frmPortSelect names FDSharpGUI.Properties in its usings but uses nothing from it.
namespace FDSharpGUI.Properties { }
