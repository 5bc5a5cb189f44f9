/*
 * Identity user with no added members; its Id is the value that AppUserId fields elsewhere hold.
 */
using Microsoft.AspNetCore.Identity;

namespace Domain
{
    public class AppUser : IdentityUser
    {
    }
}
