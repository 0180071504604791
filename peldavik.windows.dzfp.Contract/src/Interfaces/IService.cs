/*
 * Lifecycle contract with bool start and stop methods and a settable error-message list.
 */
using System.Collections.Generic;

namespace peldavik.windows.dzfp.Contract.Interfaces
{
    public interface IService
    {
        List<string> ErrorMsg { get; set; }
        bool Start();
        bool Stop();

        bool StopWhenWindowClosed();
    }
}
