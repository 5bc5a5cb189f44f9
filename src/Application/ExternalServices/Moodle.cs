/*
 * Calls the Moodle REST web service. Each public method builds a form with Moodle's array-style
 * keys, always at index 0, so one user or enrolment goes per call. Call adds the site URL and
 * token from AppSettings.Current, returns the raw JSON text, and turns an HTTP error or a Moodle
 * error reply into an exception. The methods that return a plain Task therefore only signal
 * success or failure.
 */
using System;
using System.Collections.Generic;
using System.Net.Http;
using System.Text.Json;
using System.Threading.Tasks;
using Application.Settings;
using Domain;

namespace Application.ExternalServices
{
    public class Moodle
    {
        private readonly HttpClient _client;

        public Moodle(HttpClient client)
        {
            _client = client;
        }

        private async Task<string> Call(string function, Dictionary<string, string> data)
        {
            string url = AppSettings.Current.SiteUrl + "/webservice/rest/server.php?moodlewsrestformat=json&wsfunction=" + function
                         + "&wstoken=" + AppSettings.Current.TokenMoodle;
            var response = await _client.PostAsync(url, new FormUrlEncodedContent(data));
            string body = await response.Content.ReadAsStringAsync();
            // The body is read first; a non-success status then throws HttpRequestException, and a
            // body that is not JSON makes Parse throw.
            response.EnsureSuccessStatusCode();
            var root = JsonDocument.Parse(body).RootElement;
            // Only an object reply carrying an exception property counts as an error; its message
            // property becomes the exception text, prefixed with the function name.
            if (root.ValueKind == JsonValueKind.Object && root.TryGetProperty("exception", out _))
            {
                throw new Exception("Moodle " + function + ": " + root.GetProperty("message").GetString());
            }
            return body;
        }

        /// <summary>
        /// Looks users up by username, which CreateMoodleUser sets to the DPI, and returns the raw
        /// JSON reply.
        /// </summary>
        public Task<string> searchUserByDpi(string dpi)
        {
            return Call("core_user_get_users_by_field", new Dictionary<string, string>
            {
                ["field"] = "username",
                ["values[0]"] = dpi
            });
        }

        /// <summary>
        /// The Moodle username is the person's DPI; email is null when AppUser is not loaded.
        /// </summary>
        public Task CreateMoodleUser(SGPersona persona, string password)
        {
            return Call("core_user_create_users", new Dictionary<string, string>
            {
                ["users[0][username]"] = persona.DPI,
                ["users[0][password]"] = password,
                ["users[0][firstname]"] = persona.Nombres,
                ["users[0][lastname]"] = persona.Apellidos,
                ["users[0][email]"] = persona.AppUser?.Email
            });
        }

        /// <summary>
        /// userId is the Moodle user id, not the AppUser id; only the two names are sent for
        /// update.
        /// </summary>
        public Task updateMoodleUser(SGPersona persona, int userId)
        {
            return Call("core_user_update_users", new Dictionary<string, string>
            {
                ["users[0][id]"] = userId.ToString(),
                ["users[0][firstname]"] = persona.Nombres,
                ["users[0][lastname]"] = persona.Apellidos
            });
        }

        /// <summary>
        /// All three ids are passed through as strings.
        /// </summary>
        public Task enrollStudentToCourse(string roleId, string userId, string courseId)
        {
            return Call("enrol_manual_enrol_users", new Dictionary<string, string>
            {
                ["enrolments[0][roleid]"] = roleId,
                ["enrolments[0][userid]"] = userId,
                ["enrolments[0][courseid]"] = courseId
            });
        }
    }
}
