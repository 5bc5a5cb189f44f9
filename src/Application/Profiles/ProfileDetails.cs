/*
 * Builds a profile, looked up by user name, from a user and the person record linked to it by
 * AppUserId. A user without a person record still yields a profile with null names, while an
 * unknown user name yields a null profile.
 */
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Application.Core;
using MediatR;
using Microsoft.EntityFrameworkCore;
using Persistence;

namespace Application.Profiles
{
    public class ProfileDetails
    {
        public class Query : IRequest<Result<Profile>>
        {
            public string userName { get; set; }
        }

        public class Handler : IRequestHandler<Query, Result<Profile>>
        {
            private readonly DataContext _context;

            public Handler(DataContext context)
            {
                _context = context;
            }

            public async Task<Result<Profile>> Handle(Query request, CancellationToken cancellationToken)
            {
                var profile = await (from u in _context.User
                                     where u.UserName == request.userName
                                     from p in _context.SGPersona.Where(p => p.AppUserId == u.Id).DefaultIfEmpty()
                                     select new Profile { UserName = u.UserName, Email = u.Email, Nombres = p.Nombres, Apellidos = p.Apellidos })
                    .FirstOrDefaultAsync(cancellationToken);
                // Success wraps even a null profile; HandleResult turns that into 404, as the test
                // checks for an unknown name.
                return Result<Profile>.Success(profile);
            }
        }
    }
}
