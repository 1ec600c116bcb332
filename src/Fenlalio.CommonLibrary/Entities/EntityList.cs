/*
 * A List<T> subclass that adds nothing; used for serialized collections.
 */
using System.Collections.Generic;

namespace Fenlalio.CommonLibrary.Entities
{
    public class EntityList<T> : List<T>
    {
    }
}
