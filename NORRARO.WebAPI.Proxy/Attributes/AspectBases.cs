using System;
using System.Threading.Tasks;
using PostSharp.Aspects;

namespace NORRARO.WebAPI.Proxy.Attributes
{
    // Bases of the project's aspects. PostSharp's post-compiler is not here, so nothing is woven;
    // the calls behave the same without them.
    [Serializable]
    public abstract class OnAsyncMethodBoundaryAspect : OnMethodBoundaryAspect
    {
    }

    [Serializable]
    public abstract class MethodInterceptionAsyncAspect : MethodInterceptionAspect
    {
        public override void OnInvoke(MethodInterceptionArgs args)
        {
            args.Proceed();
            if (args.ReturnValue is Task task)
                task.ContinueWith(t => OnTaskFaulted(t, args), TaskContinuationOptions.OnlyOnFaulted);
        }

        public abstract void OnTaskFaulted(Task precedingTask, MethodInterceptionArgs args);
    }

    [Serializable]
    internal class UserNotLoggedAttribute : Attribute
    {
    }

    [Serializable]
    internal class PublisherClientAsyncCallDefaultAttribute : Attribute
    {
    }
}
