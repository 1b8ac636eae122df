using System.ComponentModel;

namespace DiscoveryUtilityUI.ViewModel
{
    /// <summary>
    /// The main window's view model: the TFS version years typed for the source and the target
    /// collection. Setting a year from code updates the bound text box.
    /// </summary>
    public class UIValidation : INotifyPropertyChanged
    {
        private int? sourceYearInput;
        private int? targetYearInput;

        public event PropertyChangedEventHandler PropertyChanged;

        public int? SourceYearInput
        {
            get => sourceYearInput;
            set
            {
                sourceYearInput = value;
                PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(SourceYearInput)));
            }
        }

        public int? TargetYearInput
        {
            get => targetYearInput;
            set
            {
                targetYearInput = value;
                PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(TargetYearInput)));
            }
        }
    }
}
