// Stands in for a Grandstream desk phone's web server, which can't be had here: it serves the CGI
// calls that Click2Dial's GrpCtiClient makes, on 127.0.0.1 only. See StandIn for the options.
await PhoneStandIn.StandIn.Build(args, out _).RunAsync();
