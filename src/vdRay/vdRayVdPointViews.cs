/*
 * Ordered, COM-visible collection of vdPointView camera stops backed by a vdArray. Built from a
 * point array, each consecutive pair becomes a stop at the first point aimed toward the next. The
 * final point gets a stop that reuses the direction of the previous stop.
 */
using System;
using System.Runtime.InteropServices;
using VectorDraw.Geometry;
using VectorDraw.Generics;
using System.Collections;

namespace vdRay
{
    /// <summary>
    /// Encapsulates point view collection to be used for camera path animation
    /// </summary>
    [ComVisible(true)]
    [ClassInterface(ClassInterfaceType.None)]
    [ComDefaultInterface(typeof(IvdPointViews))]
    [Guid("180367C3-EBB5-45DC-8602-B347D9FB04BC")]
    public class vdPointViews : IEnumerable, IvdPointViews
    {
        vdArray<vdPointView> mList = new vdArray<vdPointView>();
        public vdPointViews() { }

        public vdPointViews(vdPointView[] items)
        {
            foreach (vdPointView item in items)
                AddItem(item);
        }

        public vdPointViews(gPoint[] items)
        {
            // The loop runs Length - 1 times, and a pair with a null on either side is skipped.
            // With points P0, P1, P2 it builds P0→P1 and P1→P2, and then P2 gets the P1→P2
            // direction, for three stops.
            for (int i = 0; i < items.Length - 1; i++)
            {
                gPoint firstPoint = items[i];
                gPoint secondPoint = items[i + 1];
                if ((firstPoint == null) || (secondPoint == null)) continue;
                AddItem(new vdPointView(firstPoint, secondPoint));
            }
            // For an empty array Count is 0, so the Count check stops evaluation before items[-1]
            // is read. For P0, P1, null, P3 only P0→P1 is built, and P3 then reuses that P0→P1
            // direction.
            if ((Count > 0) && (items[items.Length - 1] != null)) AddItem(new vdPointView(items[items.Length - 1], Last.TargetDirection));
        }

        public vdPointView Last
        {
            get
            {
                // Returns null for an empty collection instead of indexing at -1.
                if (Count==0) return null;
                else return this[Count-1];
            }
        }
        public void AddItem(vdPointView item)
        {
            mList.AddItem(item);
        }

        public int Count
        {
            get { return mList.Count; }
        }

        public vdPointView this[int index]
        {
            // The index goes straight to vdArray with no range check here.
            get { return mList[index]; }
        }

        public IEnumerator GetEnumerator()
        {
            return mList.GetEnumerator();
        }

        public void RemoveAll()
        {
            mList.RemoveAll();
        }

        public void InsertAt(int index, vdPointView item)
        {
            mList.InsertAt(index, item);
        }

        public void RemoveAt(int index)
        {
            mList.RemoveAt(index);
        }
    }
}
