/*
 * Validate wraps a module in a new Validator and queues its Start on the thread pool, so the call
 * returns before Start runs.
 */
using System.Threading;

namespace Calvenex.VSDP.Parser
{
    public class Validator
    {
        private Module Module;

        public Validator(Module Module)
        {
            this.Module = Module;
        }

        public static void Validate(Module Module)
        {
            var ThisValidator = new Validator(Module);
            ThreadPool.QueueUserWorkItem((c) =>
            {
                ThisValidator.Start();
            });
        }

        public void Start()
        {

        }
    }
}
