/*
 * Moodle site URL and token, held in the static Current, which Program sets once at startup.
 */
namespace Application.Settings
{
    public class AppSettings
    {
        public static AppSettings Current { get; set; }

        public string SiteUrl { get; set; }
        public string TokenMoodle { get; set; }
    }
}
