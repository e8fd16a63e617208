/*
 * Credentials plus an email address.
 */
namespace Garvorio.Models
{
    public class Registration : Credentials
    {
        public string Email { get; set; }
    }
}
