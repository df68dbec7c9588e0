/*
 * Shell page model that adds nothing beyond BasePageModel.
 */
namespace MideVik.PageModels;

public class AppShellPageModel : BasePageModel
{
    public AppShellPageModel()
    {
    }
}
