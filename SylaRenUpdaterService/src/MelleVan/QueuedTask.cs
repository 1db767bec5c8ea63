/*
 * Runs posted actions one at a time, in the order they were posted, on one shared static dataflow
 * block.
 */
namespace MelleVan
{
    using System;
    using System.Threading.Tasks.Dataflow;
    using Easy.Logger;
    using Easy.Logger.Interfaces;

    public class QueuedTask
    {
        /// <summary>
        /// Catching and logging here stops one failing action from faulting the block, which would
        /// make it refuse all later posts.
        /// </summary>
        static readonly ActionBlock<Action> block =
               new ActionBlock<Action>(action => { try { action(); } catch(Exception ze) { Log4NetService.Instance.GetLogger("DelayedTask").Error("Exception in Queued Task Action "+ze.Message+" stack: "+ze.ToString()); } },
               new ExecutionDataflowBlockOptions { MaxDegreeOfParallelism = 1 });

        public static void Queue(Action operation)
        {
            block.Post(operation);
        }

       
    }
}
