/*
 * Declares property access by field name, and a Detach call for view models.
 */
namespace SafeTree.Infrastructure
{
    public interface IPropertyGetSet
    {
        void SetProperty(string field, object value);
        object GetProperty(string field);
    }

    public interface IViewModel
    {
        void Detach();
    }
}
