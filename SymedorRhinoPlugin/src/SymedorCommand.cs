/*
 * Rhino command that reports whether the plug-in's panel is visible and lets the user hide, show
 * or toggle it through a command-line option. Its constructor captures the SynchronizationContext
 * current at construction into a SharedRhinoInterop and publishes the command through the static
 * Instance. The panel's connect handler reads that interop from Instance when it connects to the
 * hub. RunCommand also records the document it was run in.
 */
using Rhino;
using Rhino.Commands;
using Rhino.Input;
using Rhino.Input.Custom;
using Rhino.UI;
using Symedor.RhinoPlugin.UserControls;
using Symedor.SharedSignal;
using System.Threading;

namespace Symedor.RhinoPlugin
{
    public class SymedorCommand : Command
    {
        public SymedorCommand()
        {
            // The context is the one current on the thread that constructs the command; it is
            // stored once and is not refreshed on later runs.
            SharedRhinoInterop = new SharedRhinoInterop(SynchronizationContext.Current);
            Instance = this;
        }
        public static SymedorCommand Instance { get; private set; }

        ///<returns>The command name as it appears on the Rhino command line.</returns>
        public override string EnglishName => "SymedorCommand";

        public SharedRhinoInterop SharedRhinoInterop { get; private set; }

        public RhinoDoc CurrenDoc { get; private set; } = null;

        /// <summary>
        /// Cancelling the prompt returns the GetOption result unchanged. Choosing Hide while
        /// hidden, or Show while shown, changes nothing and still returns Success.
        /// </summary>
        protected override Result RunCommand(RhinoDoc doc, RunMode mode)
        {
            this.CurrenDoc = doc;

            RhinoApp.WriteLine("RHINOCOMMON_EQUAL_8 is defined.");
            RhinoApp.WriteLine("NET7_0_OR_GREATER is defined.");

            var panel_id = SymedorRhinoUserControl.PanelId;
            bool visible = Panels.IsPanelVisible(panel_id);
            string msg = visible ? "Symedor Connector panel is visible." : "Symedor Connector panel is hidden.";

            var go = new GetOption();
            go.SetCommandPrompt(msg);
            var opt_hide = go.AddOption("Hide");
            var opt_show = go.AddOption("Show");
            var opt_toggle = go.AddOption("Toggle");
            go.Get();

            if (go.CommandResult() != Result.Success)
            {
                return go.CommandResult();
            }

            CommandLineOption cmdLineOpt = go.Option();
            if (cmdLineOpt == null)
            {
                return Result.Failure;
            }

            // Options are matched by the indices AddOption returned; an index matching none of the
            // three falls through to Success.
            int index = cmdLineOpt.Index;
            if (index == opt_hide)
            {
                if (visible)
                {
                    Panels.ClosePanel(panel_id);
                }
            }
            else if (index == opt_show)
            {
                if (!visible)
                {
                    Panels.OpenPanel(panel_id);
                }
            }
            else if (index == opt_toggle)
            {
                if (visible)
                {
                    Panels.ClosePanel(panel_id);
                }
                else
                {
                    Panels.OpenPanel(panel_id);
                }
            }

            return Result.Success;
        }
    }
}
