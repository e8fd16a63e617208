/*
 * Builds the choices for adding a dataset item: a copy of the global labels without their first
 * entry, the global splits, and preselected values taken from the global default split and
 * selected label.
 */
using Garvorio.Models;
using System.Collections.Generic;
using Garvorio.Utils;

namespace Garvorio.ViewModels
{
    public class AddDatasetItemViewModel : BaseViewModel
    {
        public List<Label> Labels { get; set; }
        public List<DatasetSplit> Splits { get { return Globals.Splits;  } }
        public Label SelectedLabel { get; set; }
        public DatasetSplit SelectedSplit { get; set; }

        public AddDatasetItemViewModel()
        {
            SelectedSplit = Globals.DefaultSplit;

            if (Globals.Labels == null)
            {
                Labels = new List<Label>();
            }
            else
            {
                // Copying first means the removal below leaves Globals.Labels untouched.
                Labels = new List<Label>(Globals.Labels);
                Labels.RemoveAt(0); // remove first one : Select a label
            }

            SelectedLabel = Globals.SelectedLabel;
        }
    }
}
