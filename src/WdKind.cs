/*
 * Enumerates seven kinds: None, Enemy, Player, Head, Valuable, Item, Prop.
 */
namespace HostToolkit;

internal enum WdKind { None, Enemy, Player, Head, Valuable, Item, Prop }
