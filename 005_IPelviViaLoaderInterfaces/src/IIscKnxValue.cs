/*
 * Lets an implementer return its value as an untyped object.
 */
namespace IPelviViaLoaderInterfaces
{
    public interface IIscKnxValue
    {
        object GetKnxValue();
    }
}
