// Stand-in for FastReport's expression editor type (not FastReport's code). Properties name it as
// their editor; this stand-in's designer has no property grid that would open it.
using System.Drawing.Design;

namespace FastReport.TypeEditors;

public class ExpressionEditor : UITypeEditor
{
}
