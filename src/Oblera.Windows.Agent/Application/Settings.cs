/*
 * Provides the startup settings hook that Program.Main calls before any Windows Forms setup runs.
 */
namespace Oblera.Windows.Agent.Application {

    internal class Settings {

        public static void Initialize() {
        }
    }
}
