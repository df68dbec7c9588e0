using System.ComponentModel;
using System.Runtime.CompilerServices;

namespace MideVik.Controllers
{
    /// <summary>
    ///     For data models that notify of property changes
    /// </summary>
    public class BaseController : INotifyPropertyChanged
    {
        public event PropertyChangedEventHandler PropertyChanged;

        /// <summary>
        /// CallerMemberName fills in the calling property's name when no argument is given.
        /// </summary>
        protected void OnPropertyChanged([CallerMemberName] string propertyName = "")
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }
    }
}
