/*
 * A Base record carrying a classes string and two flags, Strong and All.
 */
namespace Garvorio.Models
{
    public class TrainingRequest : Base
    {
        public string Classes { get; set; }
        public bool Strong { get; set; }
        public bool All { get; set; }
    }
}
