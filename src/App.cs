using System.Reflection;
using Autodesk.Revit.UI;

namespace MaterialEyedropper
{
    /// <summary>
    /// The add-in's entry point, loaded by Revit from the .addin manifest. Holds the one handler,
    /// its external event and the modeless window that the command and the window share.
    /// </summary>
    public class App : IExternalApplication
    {
        public static EyedropperEventHandler Handler { get; private set; }
        public static ExternalEvent ExternalEvent { get; private set; }
        /// <summary>
        /// Set by the command when it opens the window; the window sets it to null when it closes.
        /// </summary>
        public static MaterialInfoWindow InfoWindow { get; set; }

        public Result OnStartup(UIControlledApplication application)
        {
            Handler = new EyedropperEventHandler();
            // Revit allows ExternalEvent.Create only here or inside a command.
            ExternalEvent = ExternalEvent.Create(Handler);

            var panel = application.CreateRibbonPanel("Material Eyedropper");
            panel.AddItem(new PushButtonData("MaterialEyedropper", "Eyedropper",
                Assembly.GetExecutingAssembly().Location, typeof(EyedropperCommand).FullName));
            return Result.Succeeded;
        }

        public Result OnShutdown(UIControlledApplication application)
        {
            return Result.Succeeded;
        }
    }
}
