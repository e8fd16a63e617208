/*
 * A named label with an owner, a version id and a colour string.
 */
namespace Garvorio.Models
{
    public class Label : NameBase
    {
        public string UserID { get; set; }
        public string VersionId { get; set; }

        public string Color { get; set; }
    }
}
