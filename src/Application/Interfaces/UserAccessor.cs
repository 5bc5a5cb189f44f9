/*
 * Reads the signed-in user's name from the Name claim of the current request.
 */
using System.Security.Claims;
using Microsoft.AspNetCore.Http;

namespace Application.Interfaces
{
    public class UserAccessor : IUserAccessor
    {
        private readonly IHttpContextAccessor _httpContextAccessor;

        public UserAccessor(IHttpContextAccessor httpContextAccessor)
        {
            _httpContextAccessor = httpContextAccessor;
        }

        public string GetUsername()
        {
            // Each ?. yields null when there is no request or user, and a missing claim also gives
            // null, so callers must allow for null.
            return _httpContextAccessor.HttpContext?.User?.FindFirstValue(ClaimTypes.Name);
        }
    }
}
