using System;
using System.Net;

public class MyWebClient : WebClient
{
    private int timeout;
    public int Timeout
    {
        get { return timeout; }
        set { timeout = value; }
    }

    public MyWebClient() : base() { }

    protected override WebRequest GetWebRequest(Uri address)
    {
        WebRequest w = base.GetWebRequest(address);
        w.Timeout = this.Timeout;
        return w;
    }
}
