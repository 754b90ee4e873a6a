/*
 * Contract that turns any object into a string form.
 */
namespace cyrolor.ShopbotCAM.Serializers
{
    public interface ISerializer
    {
        string Serialize(object data);
    }
}
