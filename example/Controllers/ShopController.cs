/*
 * Example host controller built on PeachAiCaillBackController. It answers the base class's three
 * callbacks at message, parameters and close under its own route. It also declares two public
 * methods that the tools listing offers as tools, with OrderModel giving Price its argument
 * schema.
 */
using System.ComponentModel;
using Microsoft.AspNetCore.Mvc;
using Peach.Ai.Chat.Sdk;
using Peach.Ai.Chat.Sdk.Attributes;

namespace Example.Controllers
{
    /// <summary>
    /// A host controller the AI service calls back: its callbacks and two tools.
    /// </summary>
    [ApiController]
    [Route("[controller]")]
    public class ShopController : PeachAiCaillBackController
    {
        [HttpPost("message")]
        public override string ReceiveAiMessage(AiGeneratedMessage model)
        {
            // SessionID is read from the base controller. A session token for a given id and the
            // text "hello" therefore give "<that id>:hello".
            return SessionID + ":" + model.Text;
        }

        [HttpPost("parameters")]
        public override object LoadParameters(LoadParameterInfo model)
        {
            return new { customer = model.UserReference, session = SessionID };
        }

        [HttpPost("close")]
        public override bool CloseSession(SessionModel model)
        {
            // The result is true only for non-empty session data, so both null and "" return
            // false.
            return !string.IsNullOrEmpty(model.SessionData);
        }

        [HttpPost("opening-hours")]
        [Description("Tells when the shop is open.")]
        public string OpeningHours()
        {
            return "Monday to Friday, 9:00 to 17:00";
        }

        [HttpPost("price")]
        [Description("Prices an order of a fruit.")]
        public string Price(OrderModel order)
        {
            // Any fruit other than "apple" costs 2. For example, 4 apples cost 4 × 3 = 12 coins
            // and 4 pears cost 8.
            var unitPrice = order.Fruit == "apple" ? 3 : 2;
            return $"{order.Quantity} {order.Fruit}: {order.Quantity * unitPrice} coins";
        }
    }

    public class OrderModel : BaseModel
    {
        [Property(Description = "The fruit to order.", Enums = new[] { "apple", "pear" })]
        public string Fruit { get; set; }

        [Property(Description = "How many.")]
        public int Quantity { get; set; }
    }
}
