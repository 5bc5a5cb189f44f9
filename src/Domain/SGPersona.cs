/*
 * Personal record of a user, joined by AppUserId; the DPI becomes the Moodle username, and the
 * names feed Moodle and profiles.
 */
namespace Domain
{
    public class SGPersona
    {
        public int Id { get; set; }
        public string AppUserId { get; set; }
        public AppUser AppUser { get; set; }
        public int CATDelegacionId { get; set; }
        public string DPI { get; set; }
        public string Nombres { get; set; }
        public string Apellidos { get; set; }
    }
}
