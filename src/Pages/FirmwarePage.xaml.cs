namespace MideVik.Pages;

using PageModels;

public partial class FirmwarePage : BasePage<FirmwarePageModel>
{
    public FirmwarePage(FirmwarePageModel vm) : base(vm, "")
    {
        InitializeComponent();
        // Blocks back navigation so a running firmware update is not interrupted.
        IsBackDisabled = true;
    } // END of constructor
} // END of class
