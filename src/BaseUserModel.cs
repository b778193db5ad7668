/*
 * Plain data model that holds only a user's name.
 */
namespace RaldaNo.WebApiDataProviderClient
{
    public class BaseUserModel
    {
        public string Name { get; set; }
    }
}
