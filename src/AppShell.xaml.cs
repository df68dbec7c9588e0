/*
 * Builds the shell from its markup and binds it to the shared shell page model.
 */
using MideVik.PageModels;

namespace MideVik
{

    public partial class AppShell : Shell
    {
        public AppShell(AppShellPageModel viewModel)
        {
            InitializeComponent();
            BindingContext = viewModel;
        }
    }

}
