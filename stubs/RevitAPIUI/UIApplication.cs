// Stand-in for Autodesk's RevitAPIUI.dll, which no registry here serves: Revit is the host program
// that loads the add-in and hands it this object. It holds only the type that IRevitExecutor names;
// nothing in this repository creates or calls it.
namespace Autodesk.Revit.UI;

public class UIApplication
{
}
