/*
 * Queues a CCTMovimientos row on the shared DataContext, stamped with local time and the signed-in
 * user's name; nothing is written until the caller saves the context.
 */
using System;
using Application.Interfaces;
using Domain;
using Persistence;

namespace Application.Operaciones
{
    public class SetOperaciones
    {
        private readonly DataContext _context;
        private readonly IUserAccessor _userAccessor;

        public SetOperaciones(DataContext context, IUserAccessor userAccessor)
        {
            _context = context;
            _userAccessor = userAccessor;
        }

        /// <summary>
        /// idCliente and cuenta must match the account row, because unenrolment deletes movements
        /// by that pair; Usuario is null when no user is signed in.
        /// </summary>
        public void CreateMovement(string idCliente, string cuenta, int codigoTipoTransaccion, decimal monto, string codigoCurso, int cuota, int origen)
        {
            _context.CCTMovimientos.Add(new CCTMovimientos
            {
                IdCliente = idCliente,
                Cuenta = cuenta,
                CodigoTipoTransaccion = codigoTipoTransaccion,
                Monto = monto,
                CodigoCurso = codigoCurso,
                Cuota = cuota,
                Origen = origen,
                FechaMovimiento = DateTime.Now,
                Usuario = _userAccessor.GetUsername()
            });
        }
    }
}
