/*
 * Approves a preinscription. The handler finds the student's inscription in an edition of the
 * given course with Estado 0, sets Estado to 1 and saves. When no such row exists it returns a
 * Result failure, which HandleResult maps to 400, so approving twice fails the second time.
 */
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Application.Core;
using MediatR;
using Microsoft.EntityFrameworkCore;
using Persistence;

namespace Application.Inscriptions.Approve
{
    public class Command : IRequest<Result<Unit>>
    {
        public ApproveDto Dto { get; set; }
    }

    public class Handler : IRequestHandler<Command, Result<Unit>>
    {
        private readonly DataContext _context;

        public Handler(DataContext context)
        {
            _context = context;
        }

        public async Task<Result<Unit>> Handle(Command request, CancellationToken cancellationToken)
        {
            var inscripcion = await _context.CATInscripciones
                .Where(x => x.AppUserId == request.Dto.AppUserId)
                .Where(x => x.CATEdiciones.CATCursosId == request.Dto.CodigoCursoId)
                .Where(x => x.Estado == 0)
                .FirstOrDefaultAsync(cancellationToken);
            if (inscripcion == null) return Result<Unit>.Failure("No se encontro una preinscripcion pendiente de aprobacion");

            inscripcion.Estado = 1;
            await _context.SaveChangesAsync(cancellationToken);
            // Unit.Value is not null, so HandleResult answers 200 with an empty JSON object, as
            // the test expects.
            return Result<Unit>.Success(Unit.Value);
        }
    }
}
