/*
 * Base for resource groups, holding the session each subclass uses for requests.
 */
namespace Welronix.Remote.Google.AndroidEMM
{
    public abstract class AndroidEMMResource
    {
        protected AndroidEMMSession Session { get; private set; }

        protected AndroidEMMResource(AndroidEMMSession session)
        {
            Session = session;
        }
    }
}
