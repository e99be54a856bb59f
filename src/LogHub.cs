/*
 * SignalR hub that relays a user and a message to all connected clients as ReceiveMessage.
 */
using Microsoft.AspNetCore.SignalR;
using System.Threading.Tasks;

namespace spfs
{
    public class LogHub : Hub
    {
        public async Task SendMessage(string user, string message)
        {
            await Clients.All.SendAsync("ReceiveMessage", user, message);
        }
    }
}
