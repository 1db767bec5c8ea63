/*
 * Carries UI notification text, maps two status codes to display strings and sends a notification
 * to the UI over a pipe.
 */
using BravilorCommonMethods;
using Newtonsoft.Json;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace MelleVan
{
    public class UIMessage
    {
        public string Message { get; set; }
        public bool Muteable { get; set; }

    }

    public class UIMessages
    {
        public static Dictionary<string, string> UiStrings = new Dictionary<string, string>() {
            {"CONNEXP", "Szerver elérési hiba" },
            {"AUTHERROR", "Jelszó, vagy licensz hiba!" } 
        };
    }

    public static class UIMessagesHelper
    {
        public static Task SendNotificationToUI(UIMessage message, PipeServer pipeServer)
        {
            // The UIMessage is serialized into Data as a JSON string, then the whole PiperMessage
            // is serialized again.
            return pipeServer.SendMessageAsync(JsonConvert.SerializeObject(new PiperMessage { Task = "NotificationMessage", Result = "OK", Data = JsonConvert.SerializeObject(message) }));
        }
    }
}
