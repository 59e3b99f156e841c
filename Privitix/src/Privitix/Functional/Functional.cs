/*
 * Generic delegate types for callbacks: void actions taking one to four arguments, one- and
 * two-argument functions returning R, and one- and two-argument predicates.
 */
namespace Privitix.Functional
{
    public delegate void VoidFunctionTemplateDelegate<A0>(A0 a0);
    public delegate void VoidFunctionTemplateDelegate<A0, A1>(A0 a0, A1 a1);
    public delegate void VoidFunctionTemplateDelegate<A0, A1, A2>(A0 a0, A1 a1, A2 a2);
    public delegate void VoidFunctionTemplateDelegate<A0, A1, A2, A3>(A0 a0, A1 a1, A2 a2, A3 a3);

    public delegate R BinaryFunction<T0, T1, R>(T0 a0, T1 a1);
    public delegate bool BinaryPredicate<T0, T1>(T0 lhs, T1 rhs);
    public delegate R UnaryFunction<T, R>(T arg);
    public delegate bool UnaryPredicate<T>(T value);
}
