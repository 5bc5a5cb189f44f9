/*
 * One yearly run of a course, with its own account code, seat limit and inscription window.
 */
using System;

namespace Domain
{
    public class CATEdiciones
    {
        public int Id { get; set; }
        public int CATCursosId { get; set; }
        public CATCursos CATCursos { get; set; }
        public int Year { get; set; }
        public string CodigoCuenta { get; set; }
        public bool is_active { get; set; }
        public bool PreInscripcion { get; set; }
        public int LimiteCupo { get; set; }
        /// <summary>
        /// Raised on inscription and lowered by unenrolment; the test expects inscriptions to be
        /// refused once it reaches LimiteCupo, for example 5 of 5.
        /// </summary>
        public int CupoActual { get; set; }
        public DateTime FechaDeInicioInscripcion { get; set; }
        public DateTime FechaDeFinalizacionInscripcion { get; set; }
    }
}
