/*
 * Identifies the student and course whose preinscription the Approve command looks for.
 */
namespace Application.Inscriptions.Approve
{
    public class ApproveDto
    {
        public string AppUserId { get; set; }
        public int CodigoCursoId { get; set; }
    }
}
