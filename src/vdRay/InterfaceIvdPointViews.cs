using System.Runtime.InteropServices;
using System.Collections;
namespace vdRay
{
    /// <summary>
    /// Returns a collection of vdPointView objects
    /// </summary>
    [ComVisible(true)]
    [Guid("9FCB7DEE-F6E2-49EF-8477-5CE4BB16DB49")]
    public interface IvdPointViews : IEnumerable
    {
        /// <summary>
        /// Returns The last added vdPointView Object in collection 
        /// </summary>
        vdPointView Last { get; }

        /// <summary>
        /// Adds vdPointView object To collection 
        /// </summary>
        /// <param name="item">The vdPointView</param>
        void AddItem(vdPointView item);

        /// <summary>
        ///Return the number of vdPointViews in collection
        /// </summary>
        int Count { get; }

        /// <summary>
        /// Returns vdPointView object based on index from collection.
        /// </summary>
        /// <param name="index">The index</param>
        vdPointView this[int index] { get; }

        /// <summary>
        ///Removes all the vdPointViews from the collection
        /// </summary>
        void RemoveAll();

        /// <summary>
        /// Inserts a vdPointView at a specific position
        /// </summary>
        /// <param name="index">The position</param>
        /// <param name="item">The vdPointView</param>
        void InsertAt(int index, vdPointView item);

        /// <summary>
        /// Removes a vdPointView at a specific position
        /// </summary>
        /// <param name="index">The position</param>
        void RemoveAt(int index);
    }
}
