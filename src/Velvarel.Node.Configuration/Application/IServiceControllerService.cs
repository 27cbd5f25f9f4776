/*
 * Contract for starting, restarting and reading exit codes of services named by string.
 */
namespace Velvarel.Node.Application
{
    public interface IServiceControllerService
    {
        int GetServiceExitCode(string serviceName);
        void RestartService(string serviceName);
        void StartService(string serviceName);
    }
}
