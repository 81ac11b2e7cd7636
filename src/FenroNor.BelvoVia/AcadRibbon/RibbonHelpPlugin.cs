/*
 * Makes F1 open the web help page of the ribbon tooltip currently shown. Tooltip open and close
 * events keep one static help URI up to date. The application message filter watches for an F1
 * key-down and, if that URI is an http or https address, opens it in the help viewer and marks the
 * key handled. Initialize attaches the handlers once, guarded by a shared settings flag, and
 * Terminate detaches them and clears that flag.
 */
using log4net;

using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.ApplicationServices.Core;
using Autodesk.Internal.Windows;
using Autodesk.Windows;

using System;
using System.Linq;

using FenroNor.PlantToolLogger;
using FenroNor.PlantToolsCommon.HelpViewer;
using FenroNor.PlantToolsAllModule;
using System.Windows.Media.Animation;

namespace FenroNor.BelvoVia.AcadRibbon
{
  public class RibbonHelpPlugin
  {
    /// <summary>
    /// Set when F1 was handled here, so the next WM_ACAD_HELP message is consumed once instead of
    /// being passed on.
    /// </summary>
    private static bool _dropNextHelpCall = false;

    /// <summary>
    /// The absolute URI of the open tooltip's help source, or null when no tooltip is open or its
    /// source has no scheme.
    /// </summary>
    private static string _currentHelpUri = null;

    private static ILog Log => LogHelper.Log();

    // Windows API
    public enum WndMsg
    {
      WM_KEYDOWN = 0x0100,
      WM_ACAD_HELP = 0x4D,
    }

    public enum WndKey
    {
      VK_F1 = 0x70,
    }

    private static void PreTranslateMessageHandler(object sender, PreTranslateMessageEventArgs e)
    {
      if (e.Message.message == (int)WndMsg.WM_KEYDOWN)
      {
        if ((int)e.Message.wParam == (int)WndKey.VK_F1)
        {
          if (!string.IsNullOrWhiteSpace(_currentHelpUri))
          {
            if (_currentHelpUri.StartsWith("http://", StringComparison.CurrentCultureIgnoreCase) ||
                _currentHelpUri.StartsWith("https://", StringComparison.CurrentCultureIgnoreCase))
            {
              _dropNextHelpCall = true;
              HelpViewer.ShowHelp(_currentHelpUri);
              e.Handled = true;
            }
          }
        }
      }
      else if (e.Message.message == (int)WndMsg.WM_ACAD_HELP)
      {
        if (_dropNextHelpCall)
        {
          _dropNextHelpCall = false;
          e.Handled = true;
        }
      }
    }

    private static void ComponentManager_ToolTipOpened(object sender, EventArgs e)
    {
      Uri helpSource = null;
      try
      {
        if (sender is not ToolTip toolTip) return;

        // A help source on the ribbon tooltip content takes precedence over one on the tooltip
        // control itself.
        if (toolTip.Content is RibbonToolTip ribbonTooltip && ribbonTooltip.HelpSource != null)
        {
          helpSource = ribbonTooltip.HelpSource;
        }
        else
        {
          helpSource = toolTip.HelpSource;
        }

        // Only sources containing a scheme separator are stored as absolute URIs; relative or
        // empty sources clear the value, and F1 then gets normal handling.
        if (helpSource != null && !string.IsNullOrEmpty(helpSource.OriginalString) && helpSource.OriginalString.Contains("://"))
          _currentHelpUri = helpSource.AbsoluteUri;
        else
          _currentHelpUri = null;
      }
      catch (Exception ex)
      {
        Log.Error("RibbonHelpPlugin.ComponentManager_ToolTipOpened (" + helpSource?.OriginalString + "): " + ex.Message, ex);
      }
    }

    private static void ComponentManager_ToolTipClosed(object sender, EventArgs e)
    {
      _currentHelpUri = null;
    }

    public static void Initialize()
    {
      if (!AllModuleSettings.IsRibbonHelpPluginInitialised)
      {
        // All TopLevel Windows (e.g. Notepad, Solution explorer, Ribbon, ...)
        Autodesk.AutoCAD.ApplicationServices.Core.Application.PreTranslateMessage += new PreTranslateMessageEventHandler(PreTranslateMessageHandler);
        // Termporary Tooltips that are opened via Mouse-Hover (e.g. Tools > Statusbar)
        ComponentManager.ToolTipOpened += new EventHandler(ComponentManager_ToolTipOpened);
        ComponentManager.ToolTipClosed += new EventHandler(ComponentManager_ToolTipClosed);

        AllModuleSettings.IsRibbonHelpPluginInitialised = true;
      }

    }

    /// <summary>
    /// Removing freshly created delegates works because delegates to the same static method compare
    /// equal. Resetting the flag lets a later Initialize attach the handlers again.
    /// </summary>
    public static void Terminate()
    {
      // All TopLevel Windows (e.g. Notepad, Solution explorer, Ribbon, ...)
      Autodesk.AutoCAD.ApplicationServices.Core.Application.PreTranslateMessage -= new PreTranslateMessageEventHandler(PreTranslateMessageHandler);
      // Termporary Tooltips that are opened via Mouse-Hover (e.g. Tools > Statusbar)
      ComponentManager.ToolTipOpened -= new EventHandler(ComponentManager_ToolTipOpened);
      ComponentManager.ToolTipClosed -= new EventHandler(ComponentManager_ToolTipClosed);

      AllModuleSettings.IsRibbonHelpPluginInitialised = false;
    }
  }
}
