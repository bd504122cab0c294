/*
 * A named bin for one material id; its content collection starts empty and raises change
 * notifications.
 */
using System.Collections.ObjectModel;

namespace BusinessObjects
{
    public class Bin
    {
        public Bin()
        {
            ContentItems = new ObservableCollection<Rubbish>();
        }

        public string Name { get; set; }

        public int MaterialId { get; set; }

        public ObservableCollection<Rubbish> ContentItems { get; set; }
    }
}
