/*
 * Returns a user's profile by passing the route username to the ProfileDetails query through
 * MediatR and handing the result to the base controller.
 */
using System.Threading.Tasks;
using Application.Core;
using Application.Profiles;
using Domain;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Identity;
using Microsoft.AspNetCore.Mvc;

namespace API.Controllers
{
    public class ProfilesController : BaseApiController
    {
        [HttpGet("{username}")]
        public async Task<IActionResult> GetProfile(string username)
        {
            var result = await Mediator.Send (new Application.Profiles.ProfileDetails.Query { userName = username});
            
            return HandleResult(result);
        }

    }
}
