/*
 * Declares the DevType values and a contract that takes one string to send.
 */
namespace cyrolor.ShopbotCAM.Senders
{
    public enum DevType
    {
        DEV,
        PROD,
        LAB
    }
    public interface ISender
    {
        void Send(string data);
    }
}
