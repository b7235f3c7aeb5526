/*
 * A record for a lookup request: the game, city and company to find, plus the archive names to
 * search, built and deconstructed in the same field order.
 */
using System.Text.Json;
using System.Text.Json.Serialization;

namespace EclMapReader;

internal record Request {
	public string game { get; init; }
	public string city { get; init; }
	public string company { get; init; }
	public string[] archives { get; init; }

	public Request(string game, string city, string company, string[] archives) {
		this.game = game;
		this.city = city;
		this.company = company;
		// The archives array is kept by reference.
		this.archives = archives;
	}

	public void Deconstruct(out string game, out string city, out string company, out string[] archives) {
		game = this.game;
		city = this.city;
		company = this.company;
		archives = this.archives;
	}
}
