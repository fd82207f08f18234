/*
 * Supplies views for view models by deriving the view's type name from the view model's name.
 */
using System;
using Avalonia.Controls;
using Avalonia.Controls.Templates;
using Flasher.UI.Avalon.ViewModels;

namespace Flasher.UI.Avalon
{
    public class ViewLocator : IDataTemplate
    {
        public bool SupportsRecycling => false;

        public Control Build(object data)
        {
            // Every "ViewModel" in the full name is replaced, including the namespace, so
            // Flasher.UI.Avalon.ViewModels.CommandSenderViewModel becomes
            // Flasher.UI.Avalon.Views.CommandSenderView.
            var name = data.GetType().FullName.Replace("ViewModel", "View");
            var type = Type.GetType(name);

            if (type != null)
            {
                return (Control)Activator.CreateInstance(type);
            }

            // A name that resolves to no type yields a text placeholder instead of throwing.
            return new TextBlock { Text = "Not Found: " + name };
        }

        public bool Match(object data) => data is ViewModelBase;
    }
}
