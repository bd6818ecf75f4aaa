/*
 * Gives application-wide access to a model collection, which Initialize creates, and to the
 * view-model locator, which is looked up in the WPF application resources under the key "Locator".
 */
namespace Shell.Application
{
    using System.Diagnostics.CodeAnalysis;
    using Domain.Model;
    using Locator;

    [ExcludeFromCodeCoverage]
    public static class Boot
    {
        private static IModelCollection model;

        public static IViewModelLocator ViewModelLocator
        {
            get { return (ViewModelLocator)System.Windows.Application.Current.FindResource("Locator"); }
        }

        public static IModelCollection Model
        {
            // Returns null until Initialize has run.
            get { return model; }
        }

        public static void Initialize()
        {
            model = new ModelCollection();
        }
    }
}
