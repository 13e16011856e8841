/*
 * Checks that a GraphQL model read from JSON passes each field through its attribute-named
 * converter, and that writing it back gives the expected JSON. Profile holds one field per
 * converter kind. The first test reads a full document, checks every field, serializes it, reads
 * that output again and also reads through the async path. The second test feeds nulls, a zero
 * date, empty and unknown enum names and a null list item, then checks that bad input fails.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Xunit;

namespace SolmeNex.GraphQL.Client.Tests
{
    public enum Shade
    {
        Light,
        Dark,
        /// <summary>
        /// The tests expect converters to give this value for names the enum lacks, such as
        /// "Purple", "Pink" or an empty string.
        /// </summary>
        __UnknownValue,
    }

    public interface IShape
    {
        string kind { get; }
    }

    public class Square : IShape
    {
        /// <summary>
        /// ConcreteConverter&lt;Square&gt; on Profile.shape reads shape objects into this class,
        /// since the interface itself cannot be created.
        /// </summary>
        [JsonProperty("kind")]
        public string kind { get; set; }
    }

    public class NamePart : GraphQLModel
    {
        [JsonProperty("name")]
        public string name;
    }

    public class AgePart : GraphQLModel
    {
        [JsonProperty("age")]
        public int age;
    }

    /// <summary>
    /// A fragment made of two nested fragments read from the same JSON object.
    /// </summary>
    public class Person : GraphQLModel, IFragment
    {
        /// <summary>
        /// Ignored by the plain serializer, so the parts are set only through
        /// CovertNestedFragments; on write the test expects their fields to be merged into one
        /// object.
        /// </summary>
        [JsonIgnore]
        public NamePart namePart;

        [JsonIgnore]
        public AgePart agePart;

        public void CovertNestedFragments(JToken json)
        {
            // Both parts are read from the same token, and each takes only the property it maps:
            // {"name": "Ada", "age": 36} gives namePart.name "Ada" and agePart.age 36.
            namePart = json.ToObject<NamePart>();
            agePart = json.ToObject<AgePart>();
        }

        public IEnumerable<GraphQLModel> GetNestedFragments()
        {
            // A Person built with new Person() returns two nulls here, and the second test expects
            // it to be written as {}.
            return new GraphQLModel[] { namePart, agePart };
        }
    }

    public class Profile : GraphQLModel
    {
        [JsonProperty("shape"), JsonConverter(typeof(ConcreteConverter<Square>))]
        public IShape shape;

        [JsonProperty("shapes"), JsonConverter(typeof(ConcreteListConverter<IShape, Square>))]
        public List<IShape> shapes;

        /// <summary>
        /// The test reads 86400 as 1970-01-02 UTC, so the number is seconds since the Unix epoch; 0
        /// reads as DateTime.MinValue and is written back as 0.
        /// </summary>
        [JsonProperty("born"), JsonConverter(typeof(DateTimeConverter))]
        public DateTime born;

        [JsonProperty("shade"), JsonConverter(typeof(EnumConverter<Shade>))]
        public Shade shade;

        /// <summary>
        /// For the nullable form an unknown name such as "Purple" gives null, not __UnknownValue.
        /// </summary>
        [JsonProperty("maybeShade"), JsonConverter(typeof(EnumConverter<Shade?>))]
        public Shade? maybeShade;

        /// <summary>
        /// Unknown items read as __UnknownValue and are left out on write: ["Light", "Purple"] is
        /// written as ["Light"].
        /// </summary>
        [JsonProperty("shades"), JsonConverter(typeof(EnumListConverter<Shade>))]
        public List<Shade> shades;

        [JsonProperty("person"), JsonConverter(typeof(NestedFragmentConverter<Person>))]
        public Person person;

        [JsonProperty("people"), JsonConverter(typeof(NestedFragmentListConverter<Person>))]
        public List<Person> people;

        /// <summary>
        /// Kept as the raw string with no converter; RawShade turns it into an enum only when
        /// called, so "Pink" gives __UnknownValue.
        /// </summary>
        [JsonProperty("rawShade")]
        public string rawShade;

        public Shade RawShade()
        {
            return ConvertString2Enum<Shade>(rawShade);
        }
    }

    public class ModelJsonTests
    {
        private const string ProfileJson = "{\"shape\": {\"kind\": \"sq\"}, \"shapes\": [{\"kind\": \"a\"}], \"born\": 86400, " +
            "\"shade\": \"Dark\", \"maybeShade\": \"Light\", \"shades\": [\"Light\", \"Purple\"], " +
            "\"person\": {\"name\": \"Ada\", \"age\": 36}, \"people\": [{\"name\": \"Bo\", \"age\": 5}], \"rawShade\": \"Pink\"}";

        [Fact]
        public async Task GeneratedModelReadsAndWritesThroughConverters()
        {
            var profile = ClientExtensions.ProcessModel<Profile>(ProfileJson);

            Assert.Equal("sq", Assert.IsType<Square>(profile.shape).kind);
            Assert.Equal("a", Assert.IsType<Square>(Assert.Single(profile.shapes)).kind);
            Assert.Equal(new DateTime(1970, 1, 2, 0, 0, 0, DateTimeKind.Utc), profile.born);
            Assert.Equal(Shade.Dark, profile.shade);
            Assert.Equal(Shade.Light, profile.maybeShade);
            Assert.Equal(new List<Shade> { Shade.Light, Shade.__UnknownValue }, profile.shades);
            Assert.True(GraphQLUtils.IsUnknown(profile.shades[1]));
            Assert.Equal("Ada", profile.person.namePart.name);
            Assert.Equal(36, profile.person.agePart.age);
            Assert.Equal(5, profile.people[0].agePart.age);
            Assert.Equal(Shade.__UnknownValue, profile.RawShade());
            // The list overload turns each name into its enum value.
            Assert.Equal(new List<Shade> { Shade.Dark }, GraphQLUtils.ConvertString2Enum<Shade>(new List<string> { "Dark" }));

            // Parsing the serialized text into a JObject lets single fields be checked without
            // depending on property order.
            var written = JObject.Parse(JsonConvert.SerializeObject(profile));
            Assert.Equal(86400, (int)written["born"]);
            Assert.Equal("Dark", (string)written["shade"]);
            Assert.Equal(new JArray("Light"), written["shades"]);
            Assert.Equal(JObject.Parse("{\"name\": \"Ada\", \"age\": 36}"), written["person"]);
            Assert.Equal(JArray.Parse("[{\"name\": \"Bo\", \"age\": 5}]"), written["people"]);

            var again = (Profile)ClientExtensions.ProcessModel(written.ToString(), typeof(Profile));
            Assert.Equal(profile.born, again.born);
            // The async path gives the same people list as ProcessModel.
            Assert.Equal("Bo", (await GraphQLUtils.DeserializeAsync<Profile>(ProfileJson)).people[0].namePart.name);
        }

        [Fact]
        public void ConvertersHandleNullListsNoDateUnknownNamesAndNullFragments()
        {
            // born is 0, shade is an empty string, and the people array begins with a null item.
            var profile = ClientExtensions.ProcessModel<Profile>(
                "{\"shapes\": null, \"shades\": null, \"born\": 0, \"shade\": \"\", \"maybeShade\": \"Purple\", \"people\": [null, {\"name\": \"Bo\", \"age\": 5}]}");

            Assert.Null(profile.shapes);
            Assert.Null(profile.shades);
            Assert.Equal(DateTime.MinValue, profile.born);
            Assert.Equal(Shade.__UnknownValue, profile.shade);
            Assert.Null(profile.maybeShade);
            Assert.Null(profile.people[0]);
            Assert.Equal("Bo", profile.people[1].namePart.name);

            // Adds a Person whose parts are both null, to check that it is written as an empty
            // object.
            profile.people.Add(new Person());
            var written = JObject.Parse(JsonConvert.SerializeObject(profile));
            Assert.Equal(0, (int)written["born"]);
            Assert.Equal(JTokenType.Null, written["shades"].Type);
            Assert.Equal(JArray.Parse("[null, {\"name\": \"Bo\", \"age\": 5}, {}]"), written["people"]);

            // A type argument that is not an enum is refused with ArgumentException.
            Assert.Throws<ArgumentException>(() => GraphQLUtils.ConvertString2Enum<int>("1"));
            // ThrowsAny also accepts subclasses of GraphQLException for malformed JSON.
            Assert.ThrowsAny<GraphQLException>(() => ClientExtensions.ProcessModel<Profile>("{not json"));
        }
    }
}
