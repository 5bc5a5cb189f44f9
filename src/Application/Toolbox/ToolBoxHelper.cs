/*
 * Helpers for Moodle settings and Moodle JSON replies.
 */
using System.Text.Json;
using Application.Settings;

namespace Application.Toolbox
{
    public class ToolBoxHelper
    {
        public bool CheckConfMoodle()
        {
            // True only when both settings are non-empty.
            return !string.IsNullOrEmpty(AppSettings.Current.SiteUrl) && !string.IsNullOrEmpty(AppSettings.Current.TokenMoodle);
        }

        public int getIdUser(string users)
        {
            var list = JsonDocument.Parse(users).RootElement;
            // Expects a JSON array of objects with an integer id: [{"id":7}] gives 7 and [] gives
            // 0, while a non-array root throws.
            return list.GetArrayLength() > 0 ? list[0].GetProperty("id").GetInt32() : 0;
        }
    }
}
