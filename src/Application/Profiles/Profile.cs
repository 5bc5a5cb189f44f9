/*
 * Profile data returned by ProfileDetails; the profile test shows it serialized with camelCase
 * names.
 */
namespace Application.Profiles
{
    public class Profile
    {
        public string UserName { get; set; }
        public string Email { get; set; }
        public string Nombres { get; set; }
        public string Apellidos { get; set; }
    }
}
