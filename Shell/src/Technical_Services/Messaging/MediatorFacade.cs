namespace Shell.Technical_Services.Messaging
{
    /// <summary>
    /// Every facade routes to the one bus, Mediator.Instance, so the view models and the domain
    /// services reach each other whichever facade they were given.
    /// </summary>
    public class MediatorFacade : IMediatorFacade
    {
        public void Register(object view)
        {
            Mediator.Instance.Register(view);
        }

        public void Unregister(object view)
        {
            Mediator.Instance.Unregister(view);
        }

        public void NotifyColleagues<T>(string key, T message)
        {
            Mediator.Instance.NotifyColleagues(key, message);
        }
    }
}
