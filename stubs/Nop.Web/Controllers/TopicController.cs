// Stand-in of the platform's web application: a topic (text page such as the terms), as a page and as a popup.
using Microsoft.AspNetCore.Mvc;
using Nop.Services.Topics;
using Nop.Web.Models;

namespace Nop.Web.Controllers;

public class TopicController : ShopController
{
    public async Task<IActionResult> TopicDetails(string systemName) => await TopicAsync(systemName, "TopicDetails");

    public async Task<IActionResult> TopicDetailsPopup(string systemName) => await TopicAsync(systemName, "TopicDetailsPopup");

    private async Task<IActionResult> TopicAsync(string systemName, string view)
    {
        var topic = await Get<ITopicService>().GetTopicBySystemNameAsync(systemName, (await StoreAsync()).Id);
        return topic == null ? NotFound("Topic not found.") : View(view, new TopicModel(topic.Title, topic.Body));
    }
}
