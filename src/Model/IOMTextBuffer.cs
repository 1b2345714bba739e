using System;

namespace GARRETRA.EC.Directory.Model
{

    /// <summary>
    /// This class is used to hold a line or partial line of text while building the text data.
    /// 
    /// Alternatively, GARRETRA can fill an IDataBuffer with the ReadText Method
    /// we need it as byte buffer, not byte*
    /// but then we need a resizeable buffer, which IDataBuffer is not.
    /// </summary>
    class IOMTextBuffer
    {
        char[]                          m_Buffer;
        int                             m_Size;
        int                             m_InsertPos;
        int                             m_DataCount;

        public IOMTextBuffer(int size)
        {
            m_Size = size;
            m_Buffer = new char[size];
        }

        public override string ToString()
        {
            //  we need a completed line, i.e. we find the last lineBreak
            //  and treat everything until the last lineBreak as that sequence,
            //  while everything after the lineBreak needs to stay in the sequence

            //  it is possible that, the overflow condition means that we don't have
            //  a lineBreak at all. In that case we return the entire buffer.
            if (m_DataCount < m_Size)
            {
                string rt = new string (m_Buffer, 0, m_DataCount);
                m_InsertPos = m_DataCount = 0;
                return rt;
            }
            else
            {
                //  there is a subtle case where we have the '\r' at the end of the sequence
                //  and get '\n' in the next one. In that case, we need to see if there's
                //  '\r' at (i-1) before we turn to GetLine
                for (int i = m_DataCount-1; i > 0; i--)
                {
                    if ((m_Buffer[i] == '\n') &&
                        (m_Buffer[i-1] == '\r'))
                    {
                        // The result excludes the "\r\n" pair; e.g. with "ab\r\ncd" the method
                        // returns "ab" and keeps "cd".
                        string rt = new string (m_Buffer, 0, i-1);
                        
                        //  shift my data over
                        m_InsertPos = 0;
                        // The remaining partial line is moved to the start of the buffer, and
                        // InsertPos and Count both end up at its length.
                        for (int j = i + 1; j < m_DataCount; j++)
                            m_Buffer[m_InsertPos++] = m_Buffer[j];
                        m_DataCount = m_InsertPos;

                        return rt;
                    }
                    else if (m_Buffer[i] == '\n')
                    {
                        string rt = new string (m_Buffer, 0, i);
                        
                        //  shift my data over
                        m_InsertPos = 0;
                        for (int j = i + 1; j < m_DataCount; j++)
                            m_Buffer[m_InsertPos++] = m_Buffer[j];
                        m_DataCount = m_InsertPos;

                        return rt;
                    }
                }
            }

            //  if we're here, we've got a problem. We filled the whole buffer, but
            //  did not get an EOLN sequence anywhere
            SDSException    e;


            // A full buffer with no line break means a single line longer than the buffer, so it
            // fails instead of splitting the line.
            e = new SDSException (eErrorCode.MaxTextLineLengthExceeded, "Maximum line length exceeded.");
            e.Data["m_Size"] = m_Size;
            throw e;
        }

        public int AmountAdded
        {
            // Callers write characters directly into Buffer and then report how many were added;
            // InsertPos is not advanced here.
            set { m_DataCount += value; }
        }

        public int Count
        {
            get { return m_DataCount; }
        }
        
        public int FreeSpace
        {
            get { return m_Size - m_DataCount; }
        }
        
        public int InsertPos
        {
            get { return m_InsertPos; }
        }
        
        public char[] Buffer
        {
            get { return m_Buffer; }
        }

    }
}
