using System.Runtime.CompilerServices;

namespace WCracha.Tests;

// Storage.Root é estático e lido uma vez: aponta os dados para uma pasta temporária
// antes de qualquer uso, para que os testes nunca toquem os dados de um usuário real.
static class Ambiente
{
    [ModuleInitializer]
    internal static void Init()
    {
        var dir = Path.Combine(Path.GetTempPath(), "wcracha-tests-" + Environment.ProcessId);
        Directory.CreateDirectory(dir);
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", dir);
    }
}
