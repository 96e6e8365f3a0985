/*
 * Holds an ordered list of child atoms and writes them one after another as its final part. Its
 * length is therefore its own data plus each child's full length plus its header. Children can be
 * found by position, by first matching name, or through FindNext, which remembers the last match
 * between calls. FindNextReset starts a new scan from the first child.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace IxmeZo.Seltaro.QtCreator
{
    public class ContainerBaseAtom : BaseAtom
    {
        protected List<BaseAtom> atomList;
        /// <summary>
        /// Last atom returned by FindNext; null means the next search starts at the first child.
        /// </summary>
        private BaseAtom lastAtom;

        public ContainerBaseAtom()
        {
            atomList = new List<BaseAtom>();
        }

        public virtual void AddAtom(BaseAtom b)
        {
            // Null children are ignored.
            if (b == null)
            {
                return;
            }
            atomList.Add(b);
        }

        public virtual void RemoveAtom(BaseAtom b)
        {
            if (b == null)
            {
                return;
            }
            atomList.Remove(b);
        }

        public BaseAtom GetAtomByPosition(Int32 i)
        {
            if (atomList.Count > i)
            {
                return atomList[i];
            }
            return null;
        }

        public BaseAtom GetAtomByName(String atomName)
        {
            foreach(BaseAtom b in atomList)
            {
                if (b.GetAtomName() == atomName)
                {
                    return b;
                }
            }
            return null;
        }

        public void FindNextReset()
        {
            lastAtom = null;
        }

        /// <summary>
        /// Resumes just after the last match and returns null if that atom is no longer in the
        /// list. A miss leaves lastAtom unchanged, so repeating the call searches the same range
        /// again.
        /// </summary>
        public BaseAtom FindNext(String atomName)
        {
            Int32 i;

            if (lastAtom != null)
            {
                for (i = 0; i < atomList.Count; i++)
                {
                    BaseAtom bb = atomList[i];
                    if (lastAtom == bb)
                    {
                        break;
                    }
                }
                if (i < atomList.Count)
                {
                    i++;
                    if (i >= atomList.Count)
                    {
                        return null;
                    }
                }
                else
                {
                    return null;
                }
            }
            else
            {
                i = 0;
            }

            while (i < atomList.Count)
            {
                BaseAtom b = atomList[i];
                if (b.GetAtomName() == atomName)
                {
                    lastAtom = b;
                    return b;
                }
                i++;
            }

            return null;
        }

        public override Int64 DoOutputBasicFixedPart(Int64 location)
        {
            return 0;
        }

        public override Int64 DoOutputFinal(Int64 location)
        {
            Int64 total = 0;
            Int64 tmp;

            // Each child writes at the running position, so the children end up next to each other
            // in list order.
            foreach (BaseAtom b in atomList)
            {
                tmp = b.DoOutput(location);
                total += tmp;
                location += tmp;
            }

            return total;
        }

        public override Int64 GetLength()
        {
            Int64 total = 0;
            total += baseLength;
            foreach (BaseAtom b in atomList)
            {
                total += b.GetLength();
            }
            // Add the header length.
            return AtomHeaderSize(total) + total;
        }

        public override Boolean HasData()
        {
            // Reports data only when there are children; baseLength is not consulted here.
            if (atomList.Count > 0)
            {
                return true;
            }
            return false;
        }

        public override Boolean HasSubAtoms()
        {
            if (atomList.Count > 0)
            {
                return true;
            }
            return false;
        }
    }
}
