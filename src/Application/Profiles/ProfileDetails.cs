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
                var profile = await _context.User
                    .Where(u => u.UserName == request.userName)
                    .Select(u => new Profile
                    {
                        UserName = u.UserName,
                        Email = u.Email,
                        Nombres = _context.SGPersona.Where(p => p.AppUserId == u.Id).Select(p => p.Nombres).FirstOrDefault(),
                        Apellidos = _context.SGPersona.Where(p => p.AppUserId == u.Id).Select(p => p.Apellidos).FirstOrDefault()
                    })
                    .FirstOrDefaultAsync(cancellationToken);
                return Result<Profile>.Success(profile);
            }
        }
    }
}
