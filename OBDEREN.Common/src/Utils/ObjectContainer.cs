/*
 * Immutable holders that group two, three or five values of any types, each set once in the
 * constructor.
 */
namespace OBDEREN.Common.Utils
{
    /// <summary>
    /// Pairs a tag with an object, e.g. a meter's update action with the value it shows.
    /// </summary>
    public class ObjectContainer<TTag, TObj>
    {
        public TTag Tag { get; }
        public TObj Obj { get; }

        public ObjectContainer(TTag tag, TObj obj)
        {
            Tag = tag;
            Obj = obj;
        }
    }

    /// <summary>
    /// MethodProcessing uses this form to hold a target object, a check of whether calls must be
    /// marshalled, and the marshalling call; it uses the last two only when both are set and the
    /// check answers true.
    /// </summary>
    public class ObjectContainer<T1, T2, T3>
    {
        public T1 Obj1 { get; }
        public T2 Obj2 { get; }
        public T3 Obj3 { get; }

        public ObjectContainer(T1 obj1, T2 obj2, T3 obj3)
        {
            Obj1 = obj1;
            Obj2 = obj2;
            Obj3 = obj3;
        }
    }

    public class ObjectContainer<T1, T2, T3, T4, T5>
    {
        public T1 Obj1 { get; }
        public T2 Obj2 { get; }
        public T3 Obj3 { get; }
        public T4 Obj4 { get; }
        public T5 Obj5 { get; }

        public ObjectContainer(T1 obj1, T2 obj2, T3 obj3, T4 obj4, T5 obj5)
        {
            Obj1 = obj1;
            Obj2 = obj2;
            Obj3 = obj3;
            Obj4 = obj4;
            Obj5 = obj5;
        }
    }
}
