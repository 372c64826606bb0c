/*
 * Declares a five-value role enum, ordered from None through Owner.
 */
namespace HostToolkit;
internal enum Role { None, Normal, Shared, CoOwner, Owner }
