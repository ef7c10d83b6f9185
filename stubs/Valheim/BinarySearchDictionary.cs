// Stand-in for Valheim's BinarySearchDictionary<TKey, TValue>: the members that DorlaVan uses.
using System;
using System.Collections.Generic;

public partial class BinarySearchDictionary<TKey, TValue>
{
}
