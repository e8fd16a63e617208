using System.Collections.Generic;
using Garvorio.Models;
using Garvorio.Utils;

namespace Garvorio.ViewModels
{
    /// <summary>
    /// Backs the dataset item carousel: the loaded items, the one shown and its annotations.
    /// </summary>
    public class DatasetItemDetailViewModel : BaseViewModel
    {
        public List<DatasetItem> Items { get; set; }

        DatasetItem _selectedItem;
        /// <summary>
        /// The carousel's current item; its annotations are raised again with it.
        /// </summary>
        public DatasetItem SelectedItem
        {
            get { return _selectedItem; }
            set
            {
                SetProperty(ref _selectedItem, value);
                OnPropertyChanged(nameof(Annotations));
            }
        }

        public List<Annotation> Annotations => SelectedItem?.Annotations;

        public DatasetItemDetailViewModel(DatasetItem selected, List<DatasetItem> items, List<Label> labels)
        {
            // Annotation names are looked up in the published labels.
            Globals.Labels = labels;
            Items = items;
            SelectedItem = selected;
        }
    }
}
