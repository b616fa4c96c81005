global using LinqToDB.Async;
