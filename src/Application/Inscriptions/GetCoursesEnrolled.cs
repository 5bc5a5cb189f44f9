/*
 * Lists the course editions in which the signed-in user has an inscription with Estado 1, each
 * with its course loaded. The user name comes from IUserAccessor and is matched against
 * User.UserName inside one query.
 */
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Application.Core;
using Application.Interfaces;
using Domain;
using MediatR;
using Microsoft.EntityFrameworkCore;
using Persistence;

namespace Application.Inscriptions
{
    public class GetCoursesEnrolled
    {
        public class Command : IRequest<Result<List<CATEdiciones>>>
        {
        }

        public class Handler : IRequestHandler<Command, Result<List<CATEdiciones>>>
        {
            private readonly DataContext _context;
            private readonly IUserAccessor _userAccessor;

            public Handler(DataContext context, IUserAccessor userAccessor)
            {
                _context = context;
                _userAccessor = userAccessor;
            }

            public async Task<Result<List<CATEdiciones>>> Handle(Command request, CancellationToken cancellationToken)
            {
                // Null when no user is signed in; the test expects an empty list then.
                string username = _userAccessor.GetUsername();
                var ediciones = await _context.CATEdiciones
                    .Include(e => e.CATCursos)
                    .Where(e => _context.CATInscripciones.Any(i => i.CATEdicionesId == e.Id && i.Estado == 1
                        && _context.User.Any(u => u.Id == i.AppUserId && u.UserName == username)))
                    .ToListAsync(cancellationToken);
                // An empty list is still a non-null Value, so HandleResult returns 200 with [].
                return Result<List<CATEdiciones>>.Success(ediciones);
            }
        }
    }
}
