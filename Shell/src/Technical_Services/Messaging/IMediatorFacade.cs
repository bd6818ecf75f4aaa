/*
 * Registers and unregisters views and sends keyed, typed messages to colleagues.
 */
namespace Shell.Technical_Services.Messaging {   
	public interface IMediatorFacade {        
		void Register(object view);
		void Unregister(object view);
	    void NotifyColleagues<T>(string key, T message);
	}    
}
