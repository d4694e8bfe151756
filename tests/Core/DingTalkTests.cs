/*
 * Drives EventPublisher and DingTalkNotifier against a local Python robot server started with a
 * known secret. It then reads back what the server accepted from its /messages list. The first
 * test checks that a repeat with the same dedup key inside the window is held back but still
 * stored. The second checks that a rejected send is retried and reported as a failure.
 */
using System.Net.Http;
using System.Text.Json;
using Core.Configuration;
using Core.Domain;
using Core.Infrastructure;
using Core.Notifications;

namespace Tests.Core;

public class DingTalkTests
{
    /// <summary>
    /// Each call makes a fresh Guid id but keeps the same dedup key, so repeats differ only in
    /// their id.
    /// </summary>
    private static MonitoringEvent FileSyncAlert() => new(Guid.NewGuid().ToString("N"), MonitoringEventType.FileSyncAlert, "File_Sync_Engine",
        new DateTime(2024, 5, 6, 8, 0, 0), "{\"FilePath\":\"a/b.txt\",\"FailureReason\":\"拒绝访问\"}", "FileSyncAlert|a/b.txt");

    private static string[] Messages(StubServer robot)
    {
        using var http = new HttpClient();
        // Blocks on the async call and returns the bodies the robot server accepted, in arrival
        // order.
        return JsonSerializer.Deserialize<string[]>(http.GetStringAsync(robot.Url + "/messages").GetAwaiter().GetResult())!;
    }

    [Fact]
    public void Publish_SendsSignedRenderedText_HoldsBackRepeatInsideWindow()
    {
        using var temp = new TempDir();
        using var robot = new StubServer("dingtalk_webhook.py", "--secret", "SEC123");
        var store = new LocalStore(temp.File("db.sqlite"));
        store.EnsureCreated();
        // 3 is the retry count that the second test checks; the final 1 is the window that the
        // 1100 ms sleep below steps past.
        var config = new DingTalkConfig(robot.Url + "/robot/send?access_token=test-robot", "SEC123", 3, 1);
        var publisher = new EventPublisher(store, config, new DingTalkNotifier(config));

        // The first publish is sent. The second carries the same key inside the window and is held
        // back. The third comes after the sleep and is sent again. That gives 2 messages but 3
        // stored events.
        publisher.Publish(FileSyncAlert());
        publisher.Publish(FileSyncAlert());
        Thread.Sleep(1100);
        publisher.Publish(FileSyncAlert());

        var messages = Messages(robot);
        Assert.Equal(2, messages.Length);
        // A fresh event with another id renders to the same text, so the id never appears in the
        // message.
        Assert.Equal(new EventMessageRenderer().Render(FileSyncAlert()), messages[0]);
        Assert.Equal(3, store.GetRecentEvents(10).Count);
    }

    [Fact]
    public void Send_ErrorAnswer_IsRetriedToMaxRetries_AndReported()
    {
        using var robot = new StubServer("dingtalk_webhook.py", "--secret", "SEC123");
        // The secret differs from the one the server was started with, and the last argument of 0
        // leaves no window.
        var notifier = new DingTalkNotifier(new DingTalkConfig(robot.Url + "/robot/send?access_token=test-robot", "WRONG", 3, 0));
        var evt = FileSyncAlert();

        var result = notifier.Send(evt);

        Assert.Equal(TaskResult.Failure, result.Result);
        Assert.Equal(3, result.Attempts);
        Assert.Equal(evt.Id, result.EventId);
        // Expects the code from the server's error answer to be carried into the failure reason.
        Assert.Contains("310000", result.FailureReason);
        // No attempt was accepted, so the server's list stays empty.
        Assert.Empty(Messages(robot));
    }
}
