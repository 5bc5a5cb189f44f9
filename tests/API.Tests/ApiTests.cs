/*
 * Integration tests that run the real API against a MariaDB test database, a fake SMTP server and
 * a Python Moodle script. Servers starts these once and shares them with every test in ApiTests.
 * The database is not reset between tests, so each test seeds its own ids. Tests seed rows with
 * Seed and Db, call endpoints through Post or the client, then check the reply text, the stored
 * rows, the script's log lines and the captured mails.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Net.Sockets;
using System.Security.Claims;
using System.Text;
using System.Threading.Tasks;
using Domain;
using Microsoft.AspNetCore.Mvc.Testing;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.IdentityModel.JsonWebTokens;
using Microsoft.IdentityModel.Tokens;
using netDumbster.smtp;
using Persistence;
using Xunit;

namespace API.Tests
{
    /// <summary>
    /// Class fixture that owns the external processes and the web host used by the test class.
    /// </summary>
    public class Servers : IDisposable
    {
        /// <summary>
        /// Started on a free port, which MailSettings:Port is pointed at below.
        /// </summary>
        public readonly SimpleSmtpServer Smtp = SimpleSmtpServer.Start(FreePort());
        /// <summary>
        /// Output lines of the Moodle script, appended from another thread, hence the concurrent
        /// queue.
        /// </summary>
        public readonly ConcurrentQueue<string> MoodleLog = new ConcurrentQueue<string>();
        public readonly WebApplicationFactory<Program> Factory;
        private readonly Process _moodle;

        public Servers()
        {
            int moodlePort = FreePort();
            // The path is resolved against the working directory, normally the test output folder;
            // the script gets the port and the same token the API is configured with.
            _moodle = Process.Start(new ProcessStartInfo("python3", $"../../../../../stubs/moodle.py {moodlePort} test-token") { RedirectStandardOutput = true });
            _moodle.OutputDataReceived += (s, e) => MoodleLog.Enqueue(e.Data);
            _moodle.BeginOutputReadLine();
            const string db = "Server=127.0.0.1;Database=backend_test;User=backend;Password=backend";
            // Drops the test database before the host starts, so that EnsureCreated in Program
            // builds a fresh schema.
            new DataContext(new DbContextOptionsBuilder<DataContext>().UseMySql(db, new MariaDbServerVersion(new Version(10, 11))).Options).Database.EnsureDeleted();
            // Overrides the connection string, Moodle URL, token and SMTP port, so the API talks
            // only to the local test servers.
            Factory = new WebApplicationFactory<Program>().WithWebHostBuilder(b => b
                .UseSetting("ConnectionStrings:DefaultConnection", db)
                .UseSetting("AppSettings:SiteUrl", $"http://127.0.0.1:{moodlePort}")
                .UseSetting("AppSettings:TokenMoodle", "test-token")
                .UseSetting("MailSettings:Port", Smtp.Configuration.Port.ToString()));
            // Creating a client boots the host, which runs Program's startup including
            // EnsureCreated; the loop then waits until the script has printed its first line.
            Factory.CreateClient();
            while (MoodleLog.IsEmpty) Task.Delay(50).Wait();
        }

        /// <summary>
        /// Gets a free loopback port by binding to port 0, then releases it for the caller.
        /// </summary>
        static int FreePort()
        {
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            int port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            return port;
        }

        public void Dispose()
        {
            // Kills the script process, stops the SMTP server and disposes the host.
            _moodle.Kill();
            Smtp.Stop();
            Factory.Dispose();
        }
    }

    /// <summary>
    /// All tests here share one Servers instance through xUnit's class fixture.
    /// </summary>
    public class ApiTests : IClassFixture<Servers>
    {
        private readonly Servers _servers;
        private readonly HttpClient _client;

        public ApiTests(Servers servers)
        {
            _servers = servers;
            _client = servers.Factory.CreateClient();
        }

        /// <summary>
        /// Runs work in a fresh DI scope and saves afterwards, so each seed or check uses its own
        /// DataContext; the lambda must return a value, hence the return 0 in check blocks.
        /// </summary>
        private T Db<T>(Func<DataContext, T> work)
        {
            using var scope = _servers.Factory.Services.CreateScope();
            var context = scope.ServiceProvider.GetRequiredService<DataContext>();
            var result = work(context);
            context.SaveChanges();
            return result;
        }

        // A student with a personal record, and a course (Id = edition Id = id) whose edition is open with a fee of 250.
        private CATEdiciones Seed(int id, bool pre = false, int limite = 30, int cupo = 0, int diasAbierta = 10) => Db(c =>
        {
            // The tests rely on this id pattern: user u101, name alumno101, DPI DPI101, course
            // code 12-101 and account C101.
            c.User.Add(new AppUser { Id = "u" + id, UserName = "alumno" + id, Email = $"alumno{id}@localhost" });
            c.SGPersona.Add(new SGPersona { AppUserId = "u" + id, DPI = "DPI" + id, Nombres = "Ana", Apellidos = "Lopez" + id, CATDelegacionId = 3 });
            // The inscription window runs from 10 days ago to diasAbierta days ahead, so a
            // negative value closes it.
            var edicion = new CATEdiciones
            {
                Id = id, CATCursos = new CATCursos { Id = id, CodigoCurso = "12-" + id, Nombre = "Curso " + id }, Year = DateTime.Now.Year,
                CodigoCuenta = "C" + id, is_active = true, PreInscripcion = pre, LimiteCupo = limite, CupoActual = cupo,
                FechaDeInicioInscripcion = DateTime.Now.AddDays(-10), FechaDeFinalizacionInscripcion = DateTime.Now.AddDays(diasAbierta)
            };
            c.CATEdiciones.Add(edicion);
            // This plan fee of 250 with transaction type 1 is what the inscription test expects to
            // be charged.
            c.CCTPlanCuotas.Add(new CCTPlanCuotas { CATEdicionesId = id, CodigoTipoTransaccion = 1, Monto = 250 });
            return edicion;
        });

        /// <summary>
        /// Posts an InscriptionsDto-shaped body and returns the status code and body as one string,
        /// for example 200 Registro creado exitosamente; refusals also come back as 200 with a
        /// message, so the text is what gets compared.
        /// </summary>
        private async Task<string> Post(string route, int id, string solicitud = "inscripcion", string codigo = null, string user = null)
        {
            // The user id defaults to the seeded u plus id; passing user lets another student try
            // the same course.
            var response = await _client.PostAsJsonAsync("api/inscriptions" + route,
                new { AppUserId = user ?? "u" + id, CodigoCursoId = id, Solicitud = solicitud, CodigoInstitucional = codigo });
            return (int)response.StatusCode + " " + await response.Content.ReadAsStringAsync();
        }

        [Fact]
        public async Task Inscription_OpensAccountAtFee_EnrolsInMoodle_AndMailsWelcome()
        {
            // Checks the whole inscription path for course 101: account and movement at the fee of
            // 250, seats going from 0 to 1, and Estado 1. It also checks the Moodle user and
            // enrolment in the script's log and a welcome mail that names the student.
            Seed(101);

            Assert.Equal("200 Registro creado exitosamente", await Post("", 101));

            Db(c =>
            {
                var cuenta = c.CCTCuenta.Single(x => x.IdCliente == "u101");
                Assert.Equal(("C101", 12, 250m), (cuenta.Cuenta, cuenta.CodigoTipoCuenta, cuenta.SaldoInicial));
                var movimiento = c.CCTMovimientos.Single(x => x.IdCliente == "u101");
                Assert.Equal((1, 250m, "12-101"), (movimiento.CodigoTipoTransaccion, movimiento.Monto, movimiento.CodigoCurso));
                Assert.Equal(1, c.CATEdiciones.Find(101).CupoActual);
                Assert.Equal(1, c.CATInscripciones.Single(x => x.AppUserId == "u101").Estado);
                return 0;
            });
            Assert.Contains(_servers.MoodleLog, l => l != null && l.StartsWith("created user") && l.Contains("\"DPI101\"") && l.Contains("alumno101@localhost"));
            // Takes the last log line for course 101, so it checks the most recent enrolment
            // there.
            Assert.Matches("^enrolled user \\d+ in course 101 as role 5$", _servers.MoodleLog.Last(l => l != null && l.Contains("course 101")));
            var mail = _servers.Smtp.ReceivedEmail.Single(m => m.ToAddresses[0].Address == "alumno101@localhost");
            Assert.Equal("Bienvenido", mail.Headers["Subject"]);
            // The full name is expected to be Nombres and Apellidos as seeded.
            Assert.Contains("Ana Lopez101", mail.MessageParts[0].BodyData);
        }

        [Fact]
        public async Task Inscription_RefusesByItsRules()
        {
            // Each refusal is checked with its own seeded edition: unknown course, full seats at 5
            // of 5, closed window, unknown request type, preinscription on an edition without it,
            // and a wrong institutional code.
            Assert.Equal("200 Curso no encontrado", await Post("", 999));
            Seed(110, limite: 5, cupo: 5);
            Assert.Equal("200 La edicion ya no cuenta con cupo", await Post("", 110));
            Seed(111, diasAbierta: -2);
            Assert.Equal("200 Proceso de inscripcion fuera del rango de fechas", await Post("", 111));
            Seed(112);
            Assert.Equal("200 Solicitud de inscripcion no valida", await Post("", 112, "matricula"));
            Assert.Equal("200 La edicion a la cual esta realizando la solicitud no cuenta con configuracion de preinscripcion", await Post("", 112, "preinscripcion"));
            Assert.Equal("200 El codigo institucional que esta ingresando es incorrecto o no pertenece a esta edición.", await Post("", 112, codigo: "X"));
            // Enrols once so that the next call hits the duplicate check.
            await Post("", 112);
            Assert.Equal("200 El estudiante ya se encuentra asignado en este curso", await Post("", 112));
            Seed(113);
            // With the email cleared, the test expects the reply to begin with Registro creado,
            // pero ocurrio un error.
            Db(c => c.User.Find("u113").Email = null);
            Assert.StartsWith("200 Registro creado, pero ocurrio un error", await Post("", 113));
        }

        [Fact]
        public async Task Inscription_ChargesConvenioShareOrExoneration()
        {
            // Edition 120 gets a convenio with one participant, Monto 1000 and Descuento 10;
            // edition 121 gets a convenio in EstadoConvenio 1 and a 40 percent exemption for u121.
            Seed(120);
            Seed(121);
            Db(c =>
            {
                c.CATConvenios.Add(new CATConvenios { CATEdicionesId = 120, CodigoInstitucional = "INST", SGTEntidad = new SGTEntidad { Entidad = "Ministerio" }, EstadoConvenio = 4, Participantes = 1, Monto = 1000, Descuento = 10 });
                c.CATConvenios.Add(new CATConvenios { CATEdicionesId = 121, CodigoInstitucional = "PEND", SGTEntidad = new SGTEntidad { Entidad = "Banco" }, EstadoConvenio = 1, Participantes = 5 });
                c.CCTExoneracionesTransXCursos.Add(new CCTExoneracionesTransXCursos { Id = 121, Transacciones = "MENSUALIDAD;PAGO DE INSCRIPCION" });
                return c.CCTExoneraciones.Add(new CCTExoneraciones { UserAlumnoId = "u121", CATEdicionesId = 121, Estado = 1, Transacciones = 121, porcentaje_de_solicitud = 40 });
            });

            // Order matters: u121 is refused on convenio PEND, u120 takes the only place on INST,
            // u121 is then refused on INST, and finally u121 enrols in 121 without a code, where
            // the exemption applies.
            Assert.Equal("200 El convenio aún se encuentra en fase de análisis, aún no puede realizar su inscripción.", await Post("", 121, codigo: "PEND"));
            Assert.Equal("200 Registro creado exitosamente", await Post("", 120, codigo: "INST"));
            Assert.Equal("200 Se ha llegado al límite de participantes permitidos para este convenio", await Post("", 120, codigo: "INST", user: "u121"));
            Assert.Equal("200 Registro creado exitosamente", await Post("", 121));

            Db(c =>
            {
                var cuenta = c.CCTCuenta.Single(x => x.IdCliente == "u120");
                // From Monto 1000 and Descuento 10, SaldoInicial and both movements are expected
                // at 900 with Origen 3, and SaldoActual at 0.
                Assert.Equal((900m, 0m), (cuenta.SaldoInicial, cuenta.SaldoActual));
                Assert.Equal(new[] { (1, 900m, 3), (2, 900m, 3) }, c.CCTMovimientos.Where(x => x.IdCliente == "u120").OrderBy(x => x.Id).AsEnumerable().Select(x => (x.CodigoTipoTransaccion, x.Monto, x.Origen)));
                Assert.Equal("Ministerio", c.CATInscripciones.Single(x => x.AppUserId == "u120").Institucion);
                // A fee of 250 with a 40 percent exemption gives 150, and the exemption's Estado
                // is expected to move from 1 to 2.
                Assert.Equal(150m, c.CCTCuenta.Single(x => x.IdCliente == "u121").SaldoInicial);
                Assert.Equal(2, c.CCTExoneraciones.Single(x => x.UserAlumnoId == "u121").Estado);
                return 0;
            });
        }

        [Fact]
        public async Task Preinscription_IsApprovedOnce()
        {
            // Preinscription flow: the request, a duplicate request, an approval returning Unit as
            // {}, a second approval failing with 400 because no Estado 0 row remains, and a new
            // request that sees the approved one.
            Seed(102, pre: true);

            Assert.Equal("200 Preinscripcion solicitada exitosamente", await Post("", 102, "preinscripcion"));
            Assert.Equal("200 El estudiante cuenta con una solicitud de preinscripcion pendiente de aprobacion", await Post("", 102, "preinscripcion"));
            Assert.Equal("200 {}", await Post("/ApprovePreInscription", 102));
            Assert.StartsWith("400", await Post("/ApprovePreInscription", 102));
            Assert.Equal("200 Esta solicitud ya fue aprobada", await Post("", 102, "preinscripcion"));
        }

        [Fact]
        public async Task CoursesOfSignedInStudent_AreTheApprovedOnes()
        {
            Seed(103);
            Seed(104);
            // Edition 103 gets an inscription with Estado 1 and edition 104 one with Estado 0, so
            // only Curso 103 should be listed.
            Db(c => c.CATInscripciones.Add(new CATInscripciones { AppUserId = "u103", CATEdicionesId = 103, Estado = 1 }));
            Db(c => c.CATInscripciones.Add(new CATInscripciones { AppUserId = "u103", CATEdicionesId = 104, Estado = 0 }));
            // Signs with the same TokenKey the API validates with, read from the host's
            // configuration.
            var key = new SymmetricSecurityKey(Encoding.UTF8.GetBytes(_servers.Factory.Services.GetRequiredService<IConfiguration>()["TokenKey"]));
            var request = new HttpRequestMessage(HttpMethod.Get, "api/inscriptions/CursosAsignadosEstudiante");
            // The token carries only a unique_name claim, and the test expects it to be read as
            // the user name.
            request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", new JsonWebTokenHandler().CreateToken(new SecurityTokenDescriptor
            {
                Subject = new ClaimsIdentity(new[] { new Claim("unique_name", "alumno103") }),
                SigningCredentials = new SigningCredentials(key, SecurityAlgorithms.HmacSha512Signature)
            }));

            string cursos = await (await _client.SendAsync(request)).Content.ReadAsStringAsync();

            Assert.Contains("\"Curso 103\"", cursos);
            Assert.DoesNotContain("Curso 104", cursos);
            // Without a token the name is null, and the test expects an empty list.
            Assert.Equal("[]", await _client.GetStringAsync("api/inscriptions/CursosAsignadosEstudiante"));
        }

        [Fact]
        public async Task UnEnrollment_RemovesInscriptionAccountAndMovements_Once()
        {
            // Enrols first, so there is an inscription, an account, a movement and one taken seat
            // to undo.
            Seed(105);
            await Post("", 105);

            Assert.Equal("200 Desasignacion realizada exitosamente", await Post("/UnEnrollment", 105));
            Db(c =>
            {
                Assert.False(c.CATInscripciones.Any(x => x.AppUserId == "u105") || c.CCTCuenta.Any(x => x.IdCliente == "u105") || c.CCTMovimientos.Any(x => x.IdCliente == "u105"));
                // The seat count is expected back at 0 after going to 1.
                Assert.Equal(0, c.CATEdiciones.Find(105).CupoActual);
                return 0;
            });
            // A second unenrolment finds no inscription, so a 400 is expected.
            Assert.StartsWith("400", await Post("/UnEnrollment", 105));
        }

        [Fact]
        public async Task Notification_IsMailedInTemplate()
        {
            // Posts the MailBox fields as a form.
            var response = await _client.PostAsync("api/notifications", new FormUrlEncodedContent(new Dictionary<string, string>
            {
                ["To"] = "aviso@localhost", ["Subject"] = "Aviso", ["Message"] = "Clases suspendidas"
            }));

            Assert.Equal("Notificacion enviada exitosamente", await response.Content.ReadAsStringAsync());
            var mail = _servers.Smtp.ReceivedEmail.Single(m => m.ToAddresses[0].Address == "aviso@localhost");
            Assert.Equal("Aviso", mail.Headers["Subject"]);
            // The message is expected inside a paragraph tag of the mail template.
            Assert.Contains("<p>Clases suspendidas</p>", mail.MessageParts[0].BodyData);
        }

        [Fact]
        public async Task Profile_OfKnownUser_AndNotFound()
        {
            // Profile JSON uses camelCase names, and an unknown name gives 404 because the handler
            // returns a null profile.
            Seed(106);

            Assert.Equal("{\"userName\":\"alumno106\",\"email\":\"alumno106@localhost\",\"nombres\":\"Ana\",\"apellidos\":\"Lopez106\"}", await _client.GetStringAsync("api/profiles/alumno106"));
            Assert.Equal(HttpStatusCode.NotFound, (await _client.GetAsync("api/profiles/nadie")).StatusCode);
        }
    }
}
