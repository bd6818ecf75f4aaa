using System;
using System.Diagnostics.CodeAnalysis;
using System.Windows.Input;
using System.Windows.Markup;

namespace Shell.Application.Commands
{
    /// <summary>
    /// Base of the tray commands. As a markup extension it hands XAML one shared instance of the
    /// command, e.g. Command="{commands:ShowDashboardCommand}".
    /// </summary>
    [ExcludeFromCodeCoverage]
    public abstract class CommandBase<T> : MarkupExtension, ICommand where T : class, ICommand, new()
    {
        private static T command;

        public override object ProvideValue(IServiceProvider serviceProvider)
        {
            return command ?? (command = new T());
        }

        public event EventHandler CanExecuteChanged
        {
            add { CommandManager.RequerySuggested += value; }
            remove { CommandManager.RequerySuggested -= value; }
        }

        public abstract void Execute(object parameter);

        public abstract bool CanExecute(object parameter);
    }
}
