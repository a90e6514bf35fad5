/*
 * Code-behind for the training view that only loads its XAML-defined content.
 */
using System.Windows.Controls;
using GalreMex.ViewModels.Training;

namespace GalreMex.Views.Training
{
    public partial class TrainingView : UserControl
    {
        public TrainingView()
        {
            InitializeComponent();
        }
    }
}
