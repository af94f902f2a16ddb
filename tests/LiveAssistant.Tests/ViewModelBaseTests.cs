/*
 * The view-model plumbing the window's commands and bindings rest on (WPF itself does not run
 * here): change notification only on a real change, and an async command's failure routed to
 * OnError instead of being lost in async void.
 */
using TikTokLiveAssistant.ViewModels;
using Xunit;

namespace TikTokLiveAssistant.Tests;

public sealed class ViewModelBaseTests
{
    private sealed class Item : ObservableObject
    {
        private string _name = "a";
        public string Name { get => _name; set => Set(ref _name, value); }
    }

    [Fact]
    public void Set_RaisesOnlyForARealChange()
    {
        var item = new Item();
        var raised = new List<string?>();
        item.PropertyChanged += (_, e) => raised.Add(e.PropertyName);
        item.Name = "a";
        item.Name = "b";
        Assert.Equal(new[] { "Name" }, raised);
    }

    [Fact]
    public async Task AsyncCommand_SendsTheTaskFailureToOnError()
    {
        var seen = new TaskCompletionSource<Exception>();
        var command = new AsyncRelayCommand(async () => { await Task.Yield(); throw new InvalidOperationException("boom"); }, () => true)
        {
            OnError = ex => seen.TrySetResult(ex),
        };
        command.Execute(null);
        var error = await Task.WhenAny(seen.Task, Task.Delay(5000)) == seen.Task ? seen.Task.Result : null;
        Assert.Equal("boom", error?.Message);
        Assert.False(new RelayCommand(_ => { }, p => p is string).CanExecute(1));
    }
}
