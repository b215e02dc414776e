// Stand-in for the .NET 4.5 constructor PageAsyncTask(Func<Task>), which Mono's System.Web lacks (it has only the
// Begin/End constructors): the pages that say new PageAsyncTask(handler) get this class, which turns into a
// System.Web.UI.PageAsyncTask that starts the task in its Begin handler and waits for it in its End handler.
using System;
using System.Threading.Tasks;

public class PageAsyncTask
{
    private readonly Func<Task> handler;

    public PageAsyncTask(Func<Task> handler)
    {
        this.handler = handler;
    }

    public static implicit operator System.Web.UI.PageAsyncTask(PageAsyncTask task)
    {
        return new System.Web.UI.PageAsyncTask(
            (sender, e, callback, state) =>
            {
                Task running = task.handler();
                running.ContinueWith(done => callback?.Invoke(done));
                return running;
            },
            result => ((Task)result).GetAwaiter().GetResult(),
            null, null);
    }
}
