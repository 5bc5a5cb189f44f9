/*
 * Undoes a student's enrolment in a course. The handler finds the student's inscription in an
 * edition of that course and deletes the student's movements and account rows for that edition's
 * account code. It then deletes the inscription and frees one seat, saving everything together. A
 * refusal comes back as a ServiceResponse with Error set, which HandleResponse maps to 400.
 */
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Application.DTOs;
using Application.InternalServices;
using MediatR;
using Microsoft.EntityFrameworkCore;
using Persistence;

namespace Application.CuentaCorriente.Inscriptions.UnEnrollment
{
    public class Command : IRequest<ServiceResponse>
    {
        public InscriptionsDto Suscription { get; set; }
    }

    public class Handler : IRequestHandler<Command, ServiceResponse>
    {
        private readonly DataContext _context;

        public Handler(DataContext context)
        {
            _context = context;
        }

        public async Task<ServiceResponse> Handle(Command request, CancellationToken cancellationToken)
        {
            string alumno = request.Suscription.AppUserId;
            // Include loads the edition so its CodigoCuenta can be read and its CupoActual changed
            // on the tracked entity. CodigoCursoId is matched against the edition's course id, not
            // the edition id.
            var inscripcion = await _context.CATInscripciones
                .Include(x => x.CATEdiciones)
                .Where(x => x.AppUserId == alumno)
                .Where(x => x.CATEdiciones.CATCursosId == request.Suscription.CodigoCursoId)
                .FirstOrDefaultAsync(cancellationToken);
            if (inscripcion == null)
            {
                return new ServiceResponse { Error = "El estudiante no se encuentra asignado en este curso" };
            }

            string cuenta = inscripcion.CATEdiciones.CodigoCuenta;
            // Movements and accounts are matched only by student and account code, so every row of
            // that pair goes; the queries run when RemoveRange enumerates them.
            _context.CCTMovimientos.RemoveRange(_context.CCTMovimientos.Where(x => x.IdCliente == alumno && x.Cuenta == cuenta));
            _context.CCTCuenta.RemoveRange(_context.CCTCuenta.Where(x => x.IdCliente == alumno && x.Cuenta == cuenta));
            _context.CATInscripciones.Remove(inscripcion);
            inscripcion.CATEdiciones.CupoActual -= 1;
            // A single SaveChangesAsync commits the deletions and the seat change together, so a
            // second call for the same student finds no inscription.
            await _context.SaveChangesAsync(cancellationToken);
            return new ServiceResponse { IsSuccess = true, Message = "Desasignacion realizada exitosamente" };
        }
    }
}
