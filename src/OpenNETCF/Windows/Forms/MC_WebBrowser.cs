/*
 * Event argument types for an embedded web browser: document completed, navigated, navigating
 * (cancellable through CancelEventArgs), and inline image requests. An image handler can supply a
 * replacement bitmap through the image request arguments.
 */
using System;
using System.Drawing;

namespace OpenNETCF.Windows.Forms {
    public class WebBrowserDocumentCompletedEventArgs : EventArgs {
        private string m_url;
        
        public WebBrowserDocumentCompletedEventArgs(string url) {
            m_url = url;
        }
        
        public string Url {
            get { return m_url; }
        }
    }

    public class WebBrowserInlineImageRequestEventArgs : EventArgs {
        private string m_url;
        /// <summary>
        /// IntPtr.Zero stands for no replacement bitmap; Reset restores it.
        /// </summary>
        private IntPtr replacementBitmapHandle = IntPtr.Zero;
        private Size replacementBitmapSize;
        private bool useReplacementBitmap;
        /// <summary>
        /// Plain flag that a handler sets; this class never reads it.
        /// </summary>
        private bool ieOwnBitmap;
        
        public WebBrowserInlineImageRequestEventArgs(string url) {
            m_url = url;
        }
        
        public string Url {
            get { return m_url; }
        }
        
        public Size ReplacementBitmapSize {
            get { return this.replacementBitmapSize; }
            set { this.replacementBitmapSize = value; }
        }
                
        public IntPtr ReplacementBitmapHandle {
            get { return this.replacementBitmapHandle; }
            set { replacementBitmapHandle = value; }
        }
        
        public bool UseReplacementBitmap {
            get { return this.useReplacementBitmap; }
            set { this.useReplacementBitmap = value; }
        }
        
        public bool IEOwnBitmap {
            get { return this.ieOwnBitmap; }
            set { this.ieOwnBitmap = value; }
        }

        /// <summary>
        /// Lets one instance be reused for another image request: it sets the new url and clears
        /// every replacement setting back to its default.
        /// </summary>
        public void Reset(string url) { 
            this.m_url = url; 
            this.replacementBitmapHandle = IntPtr.Zero;
            // Size is a struct held in a field, so setting Height and Width here changes the
            // stored value in place.
            this.replacementBitmapSize.Height = 0;
            this.replacementBitmapSize.Width = 0;
            this.useReplacementBitmap = false;
            this.ieOwnBitmap = false;
        }
    }

    public class WebBrowserNavigatedEventArgs : EventArgs
    {
        private string m_url;

        public WebBrowserNavigatedEventArgs(string url)
        {
            m_url = url;
        }

        public string Url
        {
            get { return m_url; }
        }

    }

    public class WebBrowserNavigatingEventArgs : System.ComponentModel.CancelEventArgs
    {
        private string m_url;
        
        public WebBrowserNavigatingEventArgs(string url)
        {
            m_url = url;
        }
        
        public string Url
        {
            get { return m_url; }
        }
    }

}
