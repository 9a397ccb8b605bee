/*
 * Unlocks calibration on an FpcmController, running the blocking authentication on a worker
 * thread.
 */
using System.Threading.Tasks;
using FPCMCore;

namespace FPCMConsole.Services;

public sealed class TuningService : ITuningService
{
    private readonly IAppLog _log;

    public TuningService(IAppLog log)
    {
        _log = log;
    }

    public Task<bool> EnsureAuthAsync(FpcmController controller)
    {
        return Task.Run(() =>
        {
            // An authenticated controller returns true at once; otherwise one attempt is made with
            // a 2500 argument and a failure is reported to the user.
            if (controller.IsAuthenticated)
                return true;

            var ok = controller.Authenticate(2500);
            if (ok)
                _log.Detail("AUTH2 OK — calibration unlocked.");
            else
            {
                _log.Error("Couldn’t load settings. Reconnect and try again.");
                _log.Detail("AUTH2 failed.");
            }

            return ok;
        });
    }
}
