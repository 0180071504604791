/*
 * Passes Start, Stop and StopWhenWindowClosed on to a copied list of services and reports true
 * only when every service it called returns true.
 */
using System.Linq;
using System.Collections.Generic;
using peldavik.windows.dzfp.Contract.Interfaces;

namespace peldavik.windows.dzfp.Business.Service
{
    public class CompositeService:IService
    {
        public readonly IList<IService> _services;

        /// <summary>
        /// Copies the given list, so later changes to it do not affect this composite; a null list
        /// gives an empty composite whose calls all return true.
        /// </summary>
        public CompositeService(IList<IService> services)
        {
            _services = new List<IService>();
            if (services != null)
            {
                foreach (IService service in services)
                {
                    _services.Add(service);
                }
            }
            ErrorMsg = new List<string>();
        }

        public List<string> ErrorMsg { set; get; }

        /// <summary>
        /// All stops at the first false, so services after a failing one are not called; the
        /// failing service's ErrorMsg entries are appended and kept across calls.
        /// </summary>
        public bool Start()
        {
            return _services.Select(service =>
            {
                if (!service.Start())
                {
                    ErrorMsg.AddRange(service.ErrorMsg);
                    return false;
                }
                return true;
            }).All(result => result);
        }

        public bool Stop()
        {
            return _services.Select(service => service.Stop()).All(result => result);
        }

        public bool StopWhenWindowClosed()
        {
            return _services.Select(service => service.StopWhenWindowClosed()).All(result => result);
        }
    }
}
