// Stand-in for the game's registration routes (reg.*): guest and email accounts, the checks before them, logins and the password mail.
using System;
using System.Text.Json.Nodes;

namespace GameServer
{
	public static class RegRoutes
	{
		/// <summary>The name length CRegistrationEmail allows.</summary>
		internal const int NAME_LIMIT = 16;

		public static void Add(Server server)
		{
			server.Add("reg.check", Check, false);
			server.Add("reg.email", Email, false);
			server.Add("reg.create", Create, false);
			server.Add("reg.guestCreate", GuestCreate, false);
			server.Add("reg.guestLogin", GuestLogin, false);
			server.Add("reg.login", Login, false);
			server.Add("reg.emailPassword", EmailPassword, false);
		}

		internal static bool IsEmail(string email)
		{
			int at = email == null ? -1 : email.IndexOf('@');
			return at > 0 && email.IndexOf('.', at) > at + 1 && !email.EndsWith(".") && email.IndexOf(' ') < 0;
		}

		// {email} -> {emailAvailable}
		static Reply Check(Call call)
		{
			string email = call.Str("email");
			if (!IsEmail(email))
				return Reply.Error(400, "invalidEmailAddress", "Invalid email address.");
			return Reply.Ok(new JsonObject { ["emailAvailable"] = call.State.FindByEmail(email) == null });
		}

		// {email} -> a new account with a password of the server's {success: true, password, user}, or {success: false} when the email has one.
		static Reply Email(Call call)
		{
			string email = call.Str("email");
			if (!IsEmail(email))
				return Reply.Error(400, "invalidEmailAddress", "Invalid email address.");
			if (call.State.FindByEmail(email) != null)
				return Reply.Ok(new JsonObject { ["success"] = false });
			return Created(call, call.State.CreateAccount(FreeName(call.State, email.Substring(0, email.IndexOf('@'))), email.Trim().ToLowerInvariant(), null, call.Catalog));
		}

		// {email, password} -> {success: true, password, user}
		static Reply Create(Call call)
		{
			string email = call.Str("email");
			string password = call.Str("password");
			if (!IsEmail(email))
				return Reply.Error(400, "invalidEmailAddress", "Invalid email address.");
			if (call.State.FindByEmail(email) != null)
				return Reply.Error(400, "emailTaken", "An account with this email already exists.");
			if (password == null || password.Length < 6)
				return Reply.Error(400, "passwordTooShort", "The password needs at least 6 characters.");
			return Created(call, call.State.CreateAccount(FreeName(call.State, email.Substring(0, email.IndexOf('@'))), email.Trim().ToLowerInvariant(), password, call.Catalog));
		}

		// {username} -> {success: true, password, user}, or {success: false, code} which CRegistrationEmail shows.
		static Reply GuestCreate(Call call)
		{
			string name = (call.Str("username") ?? string.Empty).Trim();
			if (name.Length == 0 || name.Length > NAME_LIMIT || name.Contains("@"))
				return new Reply { Status = 400, Body = new JsonObject { ["success"] = false, ["code"] = "nameInvalid" } };
			if (call.State.FindByName(name) != null)
				return new Reply { Status = 400, Body = new JsonObject { ["success"] = false, ["code"] = "nameTaken" } };
			return Created(call, call.State.CreateAccount(name, null, null, call.Catalog));
		}

		static Reply Created(Call call, Account account)
		{
			AccountRoutes.Invited(call);
			return Reply.Ok(new JsonObject { ["success"] = true, ["password"] = account.Password, ["user"] = UserRoutes.UserJson(account) });
		}

		// {oid, password} -> {authToken, user, inventory}
		static Reply GuestLogin(Call call)
		{
			Account account;
			call.State.Accounts.TryGetValue(call.Str("oid") ?? string.Empty, out account);
			return LoggedIn(call, account);
		}

		// {email, password} -> {authToken, user, inventory}
		static Reply Login(Call call)
		{
			return LoggedIn(call, call.State.FindByEmail(call.Str("email")));
		}

		static Reply LoggedIn(Call call, Account account)
		{
			if (account == null)
				return Reply.Error(404, "userNotFound", "No account found. Check your name or email.");
			if (account.Password != call.Str("password"))
				return Reply.Error(400, "wrongPassword", "Incorrect password.");
			JsonObject reply = UserRoutes.UserReply(account);
			reply["authToken"] = call.State.NewSession(account);
			return Reply.Ok(reply);
		}

		// {email} -> the account's password goes out by mail (State.Outbox), which the console prints, where the user reads it.
		static Reply EmailPassword(Call call)
		{
			Account account = call.State.FindByEmail(call.Str("email"));
			if (account == null)
				return Reply.Error(404, "userNotFound", "No account found for this email.");
			string mail = "Your Darbles password: " + account.Password;
			call.State.Outbox.Add(new System.Collections.Generic.KeyValuePair<string, string>(account.Email, mail));
			Server.Log("EmailPassword() --> mail to " + account.Email + ": " + mail);
			return Reply.Ok(new JsonObject { ["success"] = true });
		}

		// The email's name, numbered when another account has it.
		internal static string FreeName(GameState state, string wanted)
		{
			wanted = wanted.Length > NAME_LIMIT - 3 ? wanted.Substring(0, NAME_LIMIT - 3) : wanted;
			string name = wanted;
			for (int i = 2; state.FindByName(name) != null; i++)
				name = wanted + i;
			return name;
		}
	}
}
