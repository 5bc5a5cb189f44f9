/*
 * Enrolls students in course editions. The POST checks the single active edition, its capacity,
 * registration dates, request type and optional agreement code. It then either stores a pending
 * pre-enrollment, or creates the student's receivable account and movements plus an approved
 * enrollment, registers the student in Moodle and emails them. Two SaveChangesAsync calls persist
 * the account and then the enrollment before Moodle or mail run, so failures there leave those
 * records saved. The other endpoints forward to MediatR commands, and every outcome of the POST,
 * errors included, is returned as plain text content.
 */
using System;
using System.IO;
using System.Linq;
using System.Security.Claims;
using System.Security.Cryptography;
using System.Threading.Tasks;
using Application.CuentaCorriente.Inscriptions.UnEnrollment;
using Application.DTOs;
using Application.ExternalServices;
using Application.Inscriptions;
using Application.Inscriptions.Approve;
using Application.InternalServices;
using Application.Interfaces;
using Application.Operaciones;
using Application.Toolbox;
using Domain;
using MediatR;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Mvc;
using Microsoft.EntityFrameworkCore;
using Persistence;
using Pomelo.EntityFrameworkCore.MySql;

namespace API.Controllers
{
    public class InscriptionsController : BaseApiController
    {
        private readonly IMailService _mailService;
        private readonly DataContext _context;
        private readonly IUserAccessor _userAccessor;
        private readonly IWebHostEnvironment _env;
        /// <summary>
        /// Moodle client, used only after the enrollment is saved, to find or create the student's
        /// Moodle user by DPI and enroll them.
        /// </summary>
        private readonly Moodle _moodle;
        public InscriptionsController(DataContext context, 
                                     IMailService mailService, 
                                     IUserAccessor userAccessor, 
                                     IWebHostEnvironment env,
                                     Moodle moodle
                                     )
        {
            _context = context;
            _mailService = mailService;
            _userAccessor = userAccessor;
            _env = env;
            _moodle = moodle;
        }

        /// <summary>
        /// True when the user has any enrollment row with the given Estado in any edition of the
        /// course, not only the active one; CreateInscription checks 0 (the state of a stored
        /// pre-enrollment), 1 (the state of a direct enrollment) and -1.
        /// </summary>
        [NonAction]
        private bool has_assignation(int status , string userId, int codigoCurso)
        {
            var assignation = _context.CATInscripciones
                                .Where(s => s.AppUserId == userId)
                                .Where(s => s.CATEdiciones.CATCursosId == codigoCurso)
                                .Where(s => s.Estado == status)
                                .FirstOrDefault();
            
            return assignation != null;

        }
        //Metodo para saber saber que cursos tiene asignados un estudiante

        [HttpGet("CursosAsignadosEstudiante")]
        public async Task<IActionResult> GetCoursesEnrolledXStudend()
        {
            var result = await Mediator.Send(new Application.Inscriptions.GetCoursesEnrolled.Command());
            return HandleResult(result);
        }

        // realiza la solicitud de incripcion a un cursp
        [HttpPost]
        public async Task<ActionResult<InscriptionsDto>> CreateInscription(InscriptionsDto inscriptions)
        {
            string account;
            ToolBoxHelper helper = new ToolBoxHelper();
            //Obtenemos la delegación.
            int delegacion = await _context
                .SGPersona
                .Where(w => w.AppUserId == inscriptions.AppUserId)
                .Select(s => s.CATDelegacionId)
                .FirstOrDefaultAsync();
            // Captured once so the date window check, the timestamps and the current-year fee
            // lookup all use the same instant.
            DateTime now = DateTime.Now;
            // Logs only whether a token is configured, not the token itself.
            Console.WriteLine("Moodle SiteUrl: '" + Application.Settings.AppSettings.Current.SiteUrl + "'");
            Console.WriteLine("Moodle TokenMoodle configured: " + !string.IsNullOrEmpty(Application.Settings.AppSettings.Current.TokenMoodle));

            // Stops when the Moodle settings check fails, before anything is written.
            if (!helper.CheckConfMoodle())
            {
                return Content("Se encontro un error con la configuracion de Moodle contacta al administador");
            }
            //se busca el curso
            var course = _context.CATCursos.FirstOrDefault(x => x.Id == inscriptions.CodigoCursoId);
            //se busca la edicion a la que quiere inscribirse
            var editions = await _context.CATEdiciones.Where(x => x.CATCursosId == inscriptions.CodigoCursoId)
                                                .Where(x => x.is_active == true)
                                                .Include(x => x.CATCursos)
                                                .ToListAsync();
            
            // Identity user whose Email receives the welcome message at the end.
            var user = _context.User.FirstOrDefault(x => x.Id == inscriptions.AppUserId);
            CATConvenios convenio;
            bool ApplyToInscription = false;
            int userId = 0;
            CATInscripciones has_asigned_this_course;
            // Control de errores basado en condiciones

            if (course == null)
            {
                return Content("Curso no encontrado");
            }
            // Exactly one active edition must exist, because everything below reads editions[0].
            if (editions.Count() == 0)
            {
                return Content("El curso al que se quiere asignar no cuenta con ediciones");
            }
            if (editions.Count() > 1)
            {
                return Content("Se encontro mas de una edicion activa para este curso, contacte al administrador");
            }
            // A LimiteCupo of 0 or less means no limit. With LimiteCupo 30 and CupoActual 30 the
            // request is refused; the test is equality, and CupoActual is raised by one for each
            // request stored here.
            if(editions[0].LimiteCupo > 0 && editions[0].CupoActual == editions[0].LimiteCupo)
            {
                return Content("La edicion ya no cuenta con cupo");
            }
            if(inscriptions.Solicitud.ToLower() != "preinscripcion" 
                && inscriptions.Solicitud.ToLower() != "inscripcion")
            {
                return Content("Solicitud de inscripcion no valida");
            }
            var startDate = editions[0].FechaDeInicioInscripcion;
            // One day is added to the closing date so the last day stays open: with registration
            // on days 1 to 10 of a month, endDate is day 11, a request on day 10 passes and one on
            // day 11 is refused.
            var endDate = editions[0].FechaDeFinalizacionInscripcion.AddDays(1);
            if (!(now.Date < endDate.Date && startDate.Date <= now.Date))
            {
                return Content("Proceso de inscripcion fuera del rango de fechas");
            }
            // Any enrollment of this user in the active edition, whatever its Estado; null means
            // the user has none there.
            has_asigned_this_course = _context.CATInscripciones
                                                .Where(s => s.AppUserId == inscriptions.AppUserId)
                                                .Where(s => s.CATEdicionesId == editions[0].Id)
                                                .FirstOrDefault();
            //validaciones para estudiantes con o sin preinscripcion
            if (editions[0].PreInscripcion)
            {
                // For pre-enrollment editions, a pending (0) or approved (1) row in any edition of
                // the course blocks a new request.
                if( has_assignation(0,inscriptions.AppUserId,inscriptions.CodigoCursoId)) {
                    return Content("El estudiante cuenta con una solicitud de preinscripcion pendiente de aprobacion");
                }
                if( has_assignation(1,inscriptions.AppUserId,inscriptions.CodigoCursoId)) {
                    return Content("Esta solicitud ya fue aprobada");
                }

            }
            
            //fin validaciones para estudiantes con o sin preinscripcion
            if (inscriptions.Solicitud.ToLower() == "preinscripcion" && editions[0].PreInscripcion != true )
            {
                // Together with the next check this ties the request type to the edition:
                // pre-enrollment editions accept only "preinscripcion", the others only
                // "inscripcion".
                return Content("La edicion a la cual esta realizando la solicitud no cuenta con configuracion de preinscripcion");
            }
            if (inscriptions.Solicitud.ToLower() == "inscripcion" && editions[0].PreInscripcion == true )
            {
                return Content("La edicion a la cual esta realizando la solicitud no cuenta con la configuracion para inscripcion");
            }
                // Resto de código para inscripción, cuando el estudiante ingresa el codigo del convenio
            convenio = _context.CATConvenios
                .Where(x => x.CATEdicionesId == editions[0].Id && x.CodigoInstitucional == inscriptions.CodigoInstitucional)
                .Include(x => x.SGTEntidad)
                .SingleOrDefault();
            // These stay empty or zero when no agreement applies, so the enrollment then stores an
            // empty institution and code and the account uses the fee amount instead.
            string EntityName = String.Empty;
            string CodeInstitution = String.Empty;
            double discount = 0;
            double amountWithDiscount = 0;
            double amountPerParticipant = 0;

            if (convenio != null)
            {
                // Only agreements in state 4 admit enrollments.
                if (convenio.EstadoConvenio != 4)
                {
                    return Content("El convenio aún se encuentra en fase de análisis, aún no puede realizar su inscripción.");
                }
                int countStudentInInstitution = await _context.CATInscripciones.Where(w => w.CATEdicionesId == editions[0].Id && w.CodigoInstitucional == inscriptions.CodigoInstitucional).Select(s => s.AppUserId).CountAsync();
                // Refused once the count of this edition's rows with the same code reaches
                // Participantes: with Participantes 4, the fifth request sees 4 existing rows and
                // stops.
                if (countStudentInInstitution > 0 && convenio.Participantes <= countStudentInInstitution)
                {
                    return Content("Se ha llegado al límite de participantes permitidos para este convenio");
                }
                // Per-participant share of the discounted agreement amount: Monto 1000 with
                // Descuento 20 gives a discount of 200, 800 after it, and 200 each for 4
                // participants.
                discount = Convert.ToDouble(convenio.Monto) * (Convert.ToDouble(convenio.Descuento) / 100.0);
                amountWithDiscount = Convert.ToDouble(convenio.Monto) - discount;
                amountPerParticipant = amountWithDiscount / convenio.Participantes;
                EntityName = convenio.SGTEntidad.Entidad;
                CodeInstitution = convenio.CodigoInstitucional;
            }
            else
            {
                // A code that matches no agreement of this edition is refused; an empty code
                // continues as a regular enrollment.
                if (!string.IsNullOrEmpty(inscriptions.CodigoInstitucional))
                {
                    return Content("El codigo institucional que esta ingresando es incorrecto o no pertenece a esta edición.");
                }
            }
            
            // Pre-enrollment path: a row is stored when the user has none in this edition or has a
            // row with Estado -1 for the course; otherwise control falls through to the check
            // below, which refuses because a row exists.
            if (editions[0].PreInscripcion )
            {
                if(has_asigned_this_course == null || 
                        has_assignation(-1,inscriptions.AppUserId, inscriptions.CodigoCursoId )) {
                    if(inscriptions.Solicitud.ToLower() == "preinscripcion") {
                        // Pending pre-enrollment with Estado 0 and the delegation read at the
                        // start, which is 0 when the user has no personal record.
                        var insc = new CATInscripciones
                        {
                            AppUserId = inscriptions.AppUserId,
                            CATEdicionesId = editions[0].Id,
                            FechaCreacion = now,
                            Estado = 0,
                            CATDelegacionesId = delegacion
                        };
                        _context.CATInscripciones.Add(insc); 
                        // The edition came from a tracked query, so this increment is saved with
                        // the new row; pending requests also take a seat.
                        editions[0].CupoActual += 1;
                        await _context.SaveChangesAsync();
                    } else {
                        return Content("El curso cuenta con una configuracion de preinscripcion, sin embargo la solicitud que se esta realizando no es de preinscripcion");
                    }
                    return Content("Preinscripcion solicitada exitosamente");
                }
            }
            //si el estudiante no cuenta con una asignacioon
            if(has_asigned_this_course == null) {
                // Direct enrollment path, reached only when the user has no row in this edition; a
                // personal record is required because Moodle is searched by its DPI.
                var persona = _context.SGPersona.FirstOrDefault(x => x.AppUserId == inscriptions.AppUserId);
                //se tiene que crear la cuenta con el id cliente la cuenta la cual pertenece a la edicion
                if (persona == null) {
                    return Content("El usuario registrado no posee ficha personal ");
                }
                // si tiene exoneracion se descuenta el monto de la exoneracion en lugar del pago de incripcion
                account = editions[0].CodigoCuenta;

                var accountQuery = _context.CCTCuenta
                            .AsNoTracking()
                            .Where(x => x.IdCliente == inscriptions.AppUserId)
                            .Where(x => x.Cuenta == account)
                            .FirstOrDefault();

                decimal montoexoneracion = 0;
                //Verificamos si por parte del admin y director se les haya aprobado la solicitud
                CCTExoneraciones has_exoneration =  _context.CCTExoneraciones.Where(x => (x.UserAlumnoId == inscriptions.AppUserId))
                                                                             .Where(x => (x.CATEdiciones.CATCursosId == inscriptions.CodigoCursoId))
                                                                             .Where(x => x.Estado == 1)
                                                                             .FirstOrDefault();
                // An exemption counts only when it is in Estado 1 for this student in some edition
                // of the course.
                if (has_exoneration != null)
                {
                    CCTExoneracionesTransXCursos transDescuentoList = _context.CCTExoneracionesTransXCursos.Where(x => x.Id == has_exoneration.Transacciones)
                                                                                                            .FirstOrDefault();
                
                    // Transaction names are stored as one semicolon-separated string; the
                    // exemption reduces the enrollment fee only when an exact "PAGO DE
                    // INSCRIPCION" entry is present.
                    foreach(var item in transDescuentoList.Transacciones.Split(";"))
                    {
                        //verificamos si el pago de inscripcion esta aplicando
                        if ("PAGO DE INSCRIPCION" == item)
                        {
                            ApplyToInscription = true;
                        }
                    }

                    // Enrollment fee plan: CodigoTipoTransaccion 1 for an edition of this course
                    // in the current year.
                    CCTPlanCuotas montoInscripciones = _context.CCTPlanCuotas
                                                               .Where(x => x.CATEdiciones.CATCursosId == inscriptions.CodigoCursoId)
                                                               .Where(x => x.CodigoTipoTransaccion == 1)
                                                               .Where(x => x.CATEdiciones.Year == now.Year)
                                                               .FirstOrDefault();
                    //Monto de la Inscripcion verificando si ApplyToInscription es true o false

                    if (montoInscripciones == null)
                    {
                        return Content ("La edicion a la cual se quiere inscribir no cuenta con cuotas de inscripcion ");
                    }
                    
                    

                    // Discount rounded to a whole amount: 25 percent of 350 is 87.5, which
                    // Math.Round takes to the even 88, leaving 262 when the exemption covers the
                    // enrollment fee and the full 350 otherwise.
                    decimal exonerationDiscount = (int)Math.Round(Convert.ToDouble(has_exoneration.porcentaje_de_solicitud) *
                                                              Convert.ToDouble(montoInscripciones.Monto) / 100);
                    montoexoneracion = ApplyToInscription ?  montoInscripciones.Monto - exonerationDiscount : montoInscripciones.Monto;
                    // The exemption is tracked, so the save below persists Estado 2 and the Estado
                    // 1 lookup above no longer matches it.
                    has_exoneration.Estado = 2;
                }
                else
                {
                    CCTPlanCuotas montoInscripciones = _context.CCTPlanCuotas
                                                               .Where(x => x.CATEdiciones.CATCursosId == inscriptions.CodigoCursoId)
                                                               .Where(x => x.CodigoTipoTransaccion == 1)
                                                               .Where(x => x.CATEdiciones.Year == now.Year)
                                                               .FirstOrDefault();
                    if (montoInscripciones == null)
                    {
                        return Content ("La edicion a la cual se quiere inscribir no cuenta con cuotas de inscripcion ");
                    }
                     // Without an exemption the account starts at the full enrollment fee.
                     montoexoneracion = montoInscripciones.Monto;
                }
    
                // en caso de que el estudiante no tenga exoneracion se aplica el monto normal
                /* si por alguna razon la siguiente linea de codigo es ingoservible mediate en consideracion 
                antes de borrarla, ya que si por alguna razon se vuelve a reciuperar el codigo cambiarian muchas 
                cosas provocando que algunos reportes del area cuentas por cobrar y altos estudios no esten de 
                acuerdo con lo esperado*/

                var cct = new CCTCuenta
                {
                    IdCliente = inscriptions.AppUserId,
                    Cuenta = account,
                    CodigoTipoCuenta = Convert.ToInt32(course.CodigoCurso.Substring(0, 2)),
                    FechaApertura = now,
                    SaldoInicial = convenio == null || string.IsNullOrEmpty(inscriptions.CodigoInstitucional) ? montoexoneracion : (decimal)amountPerParticipant,
                    SaldoActual = convenio == null || string.IsNullOrEmpty(inscriptions.CodigoInstitucional) ? montoexoneracion : (decimal)amountPerParticipant,
                    FechaUltimoMovimiento = now,
                    Descripcion = editions[0].CATCursos.Nombre,
                    LimiteDeCredito = 0.00M,
                    diasPlazo = 0
                };

                // The account above opens with the fee after any exemption, or with the
                // agreement's per-participant share when an agreement and code were given;
                // CodigoTipoCuenta is the first two characters of the course code parsed as an
                // integer, so a code beginning "12" gives 12.
                _context.Entry(cct).State = EntityState.Detached;
                _context.CCTCuenta.Add(cct);
                
                // An exception while recording movements returns before the first SaveChangesAsync
                // here, so this method has not yet saved the account, enrollment or exemption
                // change.
                try
                {
                    var operation = new SetOperaciones(_context,_userAccessor);
                    //codigo nuevo para cuenta.
                    if (convenio != null)
                    {    
                        // With an agreement, PagoExoneracion 1 records one type 1 movement for the
                        // share; any other value records type 1 and type 2 movements for the same
                        // share and sets the balance to zero.
                        if (convenio.PagoExoneracion == 1)
                        {
                            operation.CreateMovement(inscriptions.AppUserId, cct.Cuenta, 1, (decimal)amountPerParticipant, course.CodigoCurso, 0, 3);
                        }
                        else
                        {
                            operation.CreateMovement(inscriptions.AppUserId, cct.Cuenta, 1, (decimal)amountPerParticipant, course.CodigoCurso, 0, 3);
                            operation.CreateMovement(inscriptions.AppUserId, cct.Cuenta, 2, (decimal)amountPerParticipant, course.CodigoCurso, 0, 3);
                            //Prevenimos que el descuento quede registrado en la cuenta, debido a que merma el Balance de la cuenta del estudiante.
                            cct.SaldoActual = decimal.Zero;
                        }
                    }
                    else
                    {
                        // Without an agreement, one type 1 movement for the fee after any
                        // exemption.
                        operation.CreateMovement(inscriptions.AppUserId, cct.Cuenta, 1, montoexoneracion, course.CodigoCurso, 0, 0);
                    }
                }
                catch (Exception)
                {
                    return Content("Ha ocurrido un error en su inscripción, por favor contacte al administrador.");
                }
                // First save: the new account and the exemption state.
                await _context.SaveChangesAsync();
                var insc = new CATInscripciones
                {
                    Institucion = EntityName,
                    CodigoInstitucional = CodeInstitution,
                    AppUserId = inscriptions.AppUserId,
                    CATEdicionesId = editions[0].Id,
                    Estado = 1,
                    FechaCreacion = now,
                    CATDelegacionesId = delegacion
                };

                // The second save stores the approved enrollment (Estado 1) and the extra seat.
                editions[0].CupoActual += 1;
                _context.CATInscripciones.Add(insc); 
                await _context.SaveChangesAsync();
                persona = _context.SGPersona.FirstOrDefault(x => x.AppUserId == inscriptions.AppUserId);
                //generate random password
                string password = GenerateSimplePassword();
                // Template for new Moodle users; it is switched to the update template when the
                // DPI already matches a Moodle user.
                string templatePath = Path.Combine(_env.ContentRootPath + "/Mailing/newCourse.htm");

                //busqueda por usuario moodle por dpi ya que se sigue haciendo la verificacion en moodle

                try{
                    var userMoodle = await _moodle.searchUserByDpi(persona.DPI);
                    // getIdUser yields a positive id when the search found a user; otherwise a new
                    // user is created and searched again to obtain its id.
                    userId = helper.getIdUser(userMoodle);
                    if(userId > 0){
                        await _moodle.updateMoodleUser(persona,userId);
                        // Passes the literal "5" and the edition Id, not the course Id, as the
                        // Moodle course identifier.
                        await _moodle.enrollStudentToCourse("5", Convert.ToString(userId), editions[0].Id.ToString());
                        templatePath = Path.Combine(_env.ContentRootPath + "/Mailing/updateCourse.htm");
                    } else 
                    {
                        await _moodle.CreateMoodleUser(persona,password);
                        var newUser = await _moodle.searchUserByDpi(persona.DPI);
                        userId = helper.getIdUser(newUser);
                        await _moodle.enrollStudentToCourse("5", Convert.ToString(userId), editions[0].Id.ToString());
                    }
                //sends the email
                    var embeddedHTML = System.IO.File.ReadAllText(templatePath);
                    string mailBody =  embeddedHTML.Replace("[NAME]",persona.Nombres + " " + persona.Apellidos)
                                    .Replace("[COURSE]",course.Nombre)
                                    .Replace("[PASSWORD]", password);
                    await _mailService.SendEmailAsync(user.Email,"Bienvenido", mailBody);

                }catch(Exception) {
                    // The account and enrollment are already saved at this point, so this message
                    // reports a partial success and nothing is rolled back.
                    return Content("Registro creado, pero ocurrio un error al inscribir en Moodle o al enviar el correo, por favor contacte al administrador.");
                }
                return Content("Registro creado exitosamente");                    

            } else 
            {
                return Content("El estudiante ya se encuentra asignado en este curso");
            }            
        }
        /// <summary>
        /// Builds a 12-character string, picking each character independently from the same
        /// 38-character alphabet with RandomNumberGenerator.GetInt32, so each character is uniform
        /// over that alphabet.
        /// </summary>
        private string GenerateSimplePassword()
        {
                return new string(Enumerable.Repeat("abcdefghijklmnopqrstuvwxyz0123456789*$", 12)
                .Select(s => s[RandomNumberGenerator.GetInt32(s.Length)])
                .ToArray());
        }

        [HttpPost("ApprovePreInscription")]
        public async Task<IActionResult> ApprovePreInscriptionMethod(ApproveDto dto)
        {
            // Forwards the approval DTO unchanged to the Approve command.
            var result = await Mediator.Send(new Application.Inscriptions.Approve.Command
            {
                Dto = dto
            });
            return HandleResult(result);

        }


        /// <summary>
        /// Copies only AppUserId; every other DTO field keeps its default.
        /// </summary>
        private static InscriptionsDto InscriptionsToDto(CATInscripciones inscripciones)
        {
            return new InscriptionsDto
            {
                AppUserId = inscripciones.AppUserId
            };
       }

        /*
            en este metodo se utiliza un service del lado interno de la aplicación,
            para la eliminacion de una suscripcion, la validadacion de la cancelacion
        */

        [HttpPost("UnEnrollment")]
        public async Task<IActionResult> Unenrollment(InscriptionsDto model){
            // Wraps the posted DTO as Suscription; this endpoint uses HandleResponse where the
            // others use HandleResult.
            var result = await Mediator.Send(new Application.CuentaCorriente.Inscriptions.UnEnrollment.Command{
                Suscription = model
            });

            return HandleResponse(result);
        }   
    }
}
