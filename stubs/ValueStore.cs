// Stand-in for the SDK's value store: an in-memory store of values under keys, shared by the
// whole process.
using System.Collections.Generic;
using System.Linq;
using HP.Jarvis.DataCollection.DataCollectionService;

namespace HP.Jarvis.ValueStore
{
    public class PutKeyValueOption
    {
        public PutKeyValueOption(object key, object value)
        {
            Key = key;
            Value = value;
        }

        public object Key { get; }
        public object Value { get; }
    }

    public class ValueStore
    {
        private readonly Dictionary<object, object> _values = new Dictionary<object, object>();

        public static ValueStore Shared { get; } = new ValueStore();

        public void Put(IReadOnlyList<PutKeyValueOption> keyValues)
        {
            lock (_values)
            {
                foreach (var keyValue in keyValues)
                {
                    _values[keyValue.Key] = keyValue.Value;
                }
            }
        }

        /// <summary>
        /// Answers, per key, a success with the removed value, or a failure when the key was not
        /// stored.
        /// </summary>
        public IReadOnlyList<ControlledData.ResultType<object>> Remove(IReadOnlyList<object> keys)
        {
            lock (_values)
            {
                return keys.Select(key => _values.Remove(key, out var value)
                    ? (ControlledData.ResultType<object>)new ControlledData.ResultType<object>.Success(value)
                    : new ControlledData.ResultType<object>.Failure(new KeyNotFoundException($"{key} is not stored"))).ToList();
            }
        }
    }
}
