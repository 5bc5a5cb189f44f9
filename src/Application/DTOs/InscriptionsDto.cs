/*
 * Request body for inscription and unenrolment calls; the unenrolment handler reads only AppUserId
 * and CodigoCursoId.
 */
namespace Application.DTOs
{
    public class InscriptionsDto
    {
        public string AppUserId { get; set; }
        public int CodigoCursoId { get; set; }
        public string Solicitud { get; set; }
        public string CodigoInstitucional { get; set; }
    }
}
