/*
 * Starts the program afresh through Entorn.Inicia and checks that its first screen is the login
 * page with both entry fields.
 */
using Xunit;

namespace Tests
{
    public class IniciTests
    {
        [Fact]
        public void ElProgramaObreALaPantallaDeLogin()
        {
            string pantalla = Entorn.Inicia();
            Assert.StartsWith("[LoginPage]\n== Zaldator ==", pantalla);
            Assert.Contains("[entry emailUsuari", pantalla);
            Assert.Contains("[entry pass", pantalla);
        }
    }
}
