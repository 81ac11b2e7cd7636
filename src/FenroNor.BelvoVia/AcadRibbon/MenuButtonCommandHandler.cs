/*
 * Ribbon command handler that always reports it can execute and, only for ribbon buttons, runs the
 * item's CommandParameter string through Commands.ExecuteCommand; other parameters are ignored.
 */
using System;
using System.Windows.Input;

using Autodesk.Windows;
using FenroNor.AcPlant;

namespace FenroNor.BelvoVia.AcadRibbon
{
    public class MenuButtonCommandHandler : ICommand
    {
        public event EventHandler CanExecuteChanged;

        public void Execute(object parameter)
        {
            if (parameter is RibbonButton)
            {
                Commands.ExecuteCommand((string)((RibbonCommandItem)parameter).CommandParameter);
            }
        }

        public bool CanExecute(object parameter)
        {
            return true;
        }
    }
}
