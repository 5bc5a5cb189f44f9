/*
 * A student's inscription in one edition.
 */
using System;

namespace Domain
{
    public class CATInscripciones
    {
        public int Id { get; set; }
        public string AppUserId { get; set; }
        public int CATEdicionesId { get; set; }
        public CATEdiciones CATEdiciones { get; set; }
        /// <summary>
        /// Approve moves it from 0 to 1, and only rows with 1 are listed as the student's courses.
        /// </summary>
        public int Estado { get; set; }
        public DateTime FechaCreacion { get; set; }
        public int CATDelegacionesId { get; set; }
        public string Institucion { get; set; }
        public string CodigoInstitucional { get; set; }
    }
}
