/*
 * Gives WebClient a settable Timeout in milliseconds, which is copied onto every WebRequest it
 * creates.
 */
using System;
using System.Net;

public class MyWebClient : WebClient
{
    // WebRequest's own default, until a caller sets another
    private int timeout = 100000;
    public int Timeout
    {
        get { return timeout; }
        set { timeout = value; }
    }

    public MyWebClient() : base() { }

    protected override WebRequest GetWebRequest(Uri address)
    {
        WebRequest w = base.GetWebRequest(address);
        // The value is read for each request, so a change applies to later requests.
        w.Timeout = this.Timeout;
        return w;
    }
}
