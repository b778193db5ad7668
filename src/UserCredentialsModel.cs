/*
 * Login credentials that AuthorizationHandler serializes to JSON as its token request body. Both
 * fields are Required and carry minimum-length attributes.
 */
namespace RaldaNo.WebApiDataProviderClient
{
    using System.ComponentModel.DataAnnotations;
    using RaldaNo.ValidationAttributes;

    public class UserCredentialsModel
    {
        [Required]
        [StringMinLength(3)]
        public string Username { get; set; }

        [Required]
        [StringMinLength(1)]
        public string Password { get; set; }
    }
}
