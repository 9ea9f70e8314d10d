namespace MelsaRa.Shared.Lib.UI.Controls { public static class LogViewerControl { } }
namespace MelsaRa.Shared.Lib.UI.Dialogs { public class LogViewerDialog { } }
