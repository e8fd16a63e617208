/*
 * Pairs a menu entry's type identifier with its displayed title.
 */
namespace Garvorio.Models
{
    public class HomeMenuItem
    {
        public MenuItemType Id { get; set; }

        public string Title { get; set; }
    }
}
