/*
 * Pairs a label with its total count.
 */
using Newtonsoft.Json;

using Xamarin.Forms;

namespace Garvorio.Models
{
    public class ClassCount
    {
        public string Label { get; set; }
        public int Total { get; set; }
    }
}
