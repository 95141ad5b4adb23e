// Stand-in of the Nets Easy payment gateway. Start: dotnet run --project stubs/NetsEasyApi
NetsEasyApi.GatewayStandIn.Build(args).Run();
