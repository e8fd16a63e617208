/*
 * Lists the menu entries, from model collections and datasets to About and Logout.
 */
namespace Garvorio.Models
{
    public enum MenuItemType
    {
        Models,
        PublicModels,
        SharedModels,
        Datasets,
        About,
        Logout
    }
}
