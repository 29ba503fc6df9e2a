/*
 * Gives the marshallers and proxies the bpi broker, which builds stubs and proxies and looks up
 * instances.
 */
using Ixvera.IFace.Dus;
using Ixvera.IFace.Ipc2;

namespace Ixvera.IFace.Bpi
{
	public interface IInterfaceBrokers
	{

         InterfaceBroker Bpi
		{
			get;
		}

	}
}
